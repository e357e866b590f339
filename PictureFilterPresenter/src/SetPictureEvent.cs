using System;
using System.Collections.Generic;
using Images;

namespace PictureFilterPresenter
{
	/// <summary>
	/// A struct, so default(MetaDataPair) exists with both strings null.
	/// </summary>
	public struct MetaDataPair
	{
		// Fields
		private readonly string m_PropertyName;
		private readonly string m_PropertyValue;

		// Constructor
		public MetaDataPair(string name, string value)
		{
			m_PropertyName = name;
			m_PropertyValue = value;
		}

		// Properties
		public string PropertyName
		{
			get { return m_PropertyName; }
		}

		public string PropertyValue
		{
			get { return m_PropertyValue; }
		}
	}

	/**
	 * <summary>
	 * Represents an event to signalize that a specific picture has to be
	 * displayed and information about the picture displayed.
	 * </summary>
	 */
	public class SetPictureEvent : EventArgs
	{
		// Fields
		private readonly Picture m_Picture;
		/// <summary>
		/// Readonly only fixes the reference; the list itself stays mutable by sender and
		/// receivers.
		/// </summary>
		private readonly IList<MetaDataPair> m_ImageMetaData;

		// Constructors
		public SetPictureEvent(Picture picture, IList<MetaDataPair> metaData)
		{
			m_Picture = picture;
			// The metadata list is shared, not copied, so later changes by the presenter show
			// through the event.
			m_ImageMetaData = metaData;
		}

		// Properties
		public IList<MetaDataPair> ImageMetaData
		{
			get { return m_ImageMetaData; }
		}

		public Picture Picture
		{
			get { return m_Picture; }
		}
	}
}
