/*
 * Carries one string value as event data, set at construction and read-only.
 */
using System;

namespace GaldaVex.Browser 
{
	public sealed class StatusMessageEventArgs : EventArgs
	{
		readonly string _value;
		
		public StatusMessageEventArgs(string value)
		{
			_value = value;
		}
		
		public string Value 
		{
			get
			{
				return _value;
			}
		}
	}
}
