/*
 * Event data carrying a sequence of Picture objects, set once by the constructor and returned by
 * Pictures exactly as it was passed in.
 */
using System;
using System.Collections.Generic;
using Images;

namespace PictureFilterPresenter
{
	public class PicturesLoadedEvent : EventArgs
	{
		// Fields
		readonly IEnumerable<Picture> m_Pictures;

		// Constructors
		public PicturesLoadedEvent(IEnumerable<Picture> pictures)
		{
			m_Pictures = pictures;
		}

		// Properties
		public IEnumerable<Picture> Pictures
		{
			get { return m_Pictures; }
		}
	}
}
