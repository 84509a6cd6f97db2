/*
 * Reports whether any network connection is up and passes the platform's availability-change
 * notification on as this class's own event, raised with a null sender.
 */
using System;
using System.Net.NetworkInformation;

namespace GaldaVex.Lib
{
    /// <summary>
    /// Whether any network connection is up, and an event when that changes.
    /// </summary>
    public static class NetworkStatus
    {
        public sealed class NetworkStatusChangedArgs : EventArgs
        {
            public bool IsAvailable { get; private set; }

            public NetworkStatusChangedArgs(bool isAvailable)
            {
                IsAvailable = isAvailable;
            }
        }

        public static event EventHandler<NetworkStatusChangedArgs> AvailabilityChanged;

        /// <summary>
        /// The static constructor runs once, before the first use of any member, including a
        /// subscription to AvailabilityChanged. So the platform hook is attached by the time anyone
        /// listens.
        /// </summary>
        static NetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                // The handler is copied to a local so that an unsubscribe between the null check
                // and the call cannot leave it null.
                var handler = AvailabilityChanged;
                if (handler != null)
                {
                    handler(null, new NetworkStatusChangedArgs(e.IsAvailable));
                }
            };
        }

        public static bool IsAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
