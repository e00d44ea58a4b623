/*
 * Writes an object's public data to an XML file with XmlSerializer and reads it back; Load returns
 * null when the file is missing, and also after a failed read, which it logs and reports in a
 * message box.
 */
using NLog;
using System;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace Meridian
{
	public abstract class XmlSerializable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public virtual void Save(string path)
		{
			// A missing target folder makes Save return without writing or raising an error.
			if (!Directory.Exists(Path.GetDirectoryName(path)))
			{
				return;
			}

			// FileMode.Create overwrites any existing file at this path.
			FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(GetType());
				xmlSerializer.Serialize(fileStream, this);
			}
			finally
			{
				fileStream.Close();
			}
		}

		public static object Load(Type t, string path)
		{
			if (File.Exists(path))
			{
				StreamReader streamReader = null;
				XmlTextReader xmlReader = null;
				XmlSerializer xmlSerializer = null;
				object result = null;

				try
				{
					streamReader = new StreamReader(path);
					xmlReader = new XmlTextReader(streamReader);
					// A null resolver keeps the reader from fetching external resources that the
					// XML refers to.
					xmlReader.XmlResolver = null;
					xmlSerializer = new XmlSerializer(t);

					result = xmlSerializer.Deserialize(xmlReader);
				}
				catch (System.Exception e)
				{
					logger.Error(e);
					MessageBox.Show(string.Format(Meridian.Properties.Resources.ErrorReadingSettings, path));
				}

				if (xmlReader != null)
				{
					xmlReader.Close();
				}

				if (streamReader != null)
				{
					streamReader.Close();
				}

				return result;
			}
			else
			{
				return null;
			}
		}
	}
}
