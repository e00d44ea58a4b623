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
			// A missing target folder makes Save return silently with nothing written.
			if (!Directory.Exists(Path.GetDirectoryName(path)))
			{
				return;
			}

			// FileMode.Create truncates any existing file at this path.
			FileStream FileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			try
			{
				XmlSerializer XmlSerializer = new XmlSerializer(GetType());
				XmlSerializer.Serialize(FileStream, this);
			}
			finally
			{
				FileStream.Close();
			}
		}

		public static object Load(Type t, string path)
		{
			if (File.Exists(path))
			{
				StreamReader StreamReader = null;
				XmlTextReader XmlReader = null;
				XmlSerializer XmlSerializer = null;
				object Object = null;

				try
				{
					StreamReader = new StreamReader(path);
					XmlReader = new XmlTextReader(StreamReader);
					// Stops the reader from fetching external DTDs or entities referenced by the
					// settings file.
					XmlReader.XmlResolver = null;
					XmlSerializer = new XmlSerializer(t);

					// On any read or parse failure the error is logged and shown to the user, and
					// null is returned.
					Object = XmlSerializer.Deserialize(XmlReader);
				}
				catch (System.Exception e)
				{
					logger.Error(e);
					MessageBox.Show(string.Format(Meridian.Properties.Resources.ErrorReadingSettings, path));
				}

				// Readers are closed after the catch so they are released on failure too.
				if (XmlReader != null)
				{
					XmlReader.Close();
				}

				if (StreamReader != null)
				{
					StreamReader.Close();
				}

				return Object;
			}
			else
			{
				return null;
			}
		}
	}
}
