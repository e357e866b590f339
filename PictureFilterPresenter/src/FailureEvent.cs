using System;

namespace PictureFilterPresenter
{
	/**
	 * <summary>
	 * Represents an event in which an error occurred.
	 * </summary>
	 */
	public class FailureEvent : EventArgs
	{
		// Fields
		private readonly Severity m_Severity;
		private readonly string m_Message = string.Empty;

		// Constructors
		public FailureEvent(Severity severity, string message)
		{
			m_Severity = severity;
			// The constructor overwrites the empty-string initializer, so a null message stays
			// null.
			m_Message = message;
		}

		// Properties
		public Severity Severity
		{
			get { return m_Severity; }
		}

		public string Message
		{
			get { return m_Message; }
		}
	}
}
