/*
 * Immutable event data carrying a browser's loading flag and whether back and forward navigation
 * are available, fixed at construction and exposed through read-only properties.
 */
using System;

namespace GaldaVex.Browser {
    public sealed class LoadingStateChangedEventArgs : EventArgs
    {
        private readonly bool _isLoading;
        private readonly bool _canGoBack;
        private readonly bool _canGoForward;

        public LoadingStateChangedEventArgs(bool isLoading, bool canGoBack, bool canGoForward)
        {
            this._isLoading = isLoading;
            this._canGoBack = canGoBack;
            this._canGoForward = canGoForward;
        }

        /// <summary>
        /// Exposes the isLoading constructor argument under the name Loading.
        /// </summary>
        public bool Loading
        {
            get { return _isLoading; }
        }

        public bool CanGoBack
        {
            get { return _canGoBack; }
        }

        public bool CanGoForward
        {
            get { return _canGoForward; }
        }
    }
}
