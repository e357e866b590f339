/*
 * Event data carrying one Picture, set by the constructor and exposed read-only through the
 * Picture property.
 */
using System;
using Images;

namespace PictureFilterPresenter
{
	public class PictureModificationEvent : EventArgs
	{
		// Fields
		private readonly Picture m_Picture;

		// Constructors
		public PictureModificationEvent(Picture picture)
		{
			m_Picture = picture;
		}

		// Properties
		public Picture Picture
		{
			get { return m_Picture; }
		}
	}
}
