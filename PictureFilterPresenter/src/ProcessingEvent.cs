/*
 * Event data holding one read-only Busy flag, set by the constructor.
 */
using System;

namespace PictureFilterPresenter
{
	public class ProcessingEvent : EventArgs
	{
		// Fields
		private readonly bool m_Busy;

		// Constructors
		public ProcessingEvent(bool busy)
		{
			m_Busy = busy;
		}

		// Properties
		public bool Busy
		{
			get { return m_Busy; }
		}
	}
}
