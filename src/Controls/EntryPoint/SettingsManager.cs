using System.IO;
using System.Xml;
using QuanoDor.SoltaDor;

namespace QuanoDor.Controls.EntryPoint
{
	/// <summary>
	/// Settings kept in an XML file. A missing file starts as an empty Settings element.
	/// </summary>
	public class SettingsManager
	{
		#region Members
		private const string RootElementName = "Settings";
		private string settingsFile;
		private XmlDocument settings;
		#endregion

		#region Constructors
		/// <summary>
		/// Loads the settings file when it exists.
		/// </summary>
		/// <param name="settingsFile">The XML file the settings are read from and saved to.</param>
		public SettingsManager(string settingsFile)
		{
			this.settingsFile = settingsFile;
			settings = new XmlDocument();
			if(File.Exists(settingsFile))
			{
				settings.Load(settingsFile);
			}
			else
			{
				settings.AppendChild(settings.CreateElement(RootElementName));
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// The settings document.
		/// </summary>
		public XmlDocument Settings
		{
			get { return settings; }
		}

		/// <summary>
		/// The AssemblyReference node under the settings root, created on first use.
		/// </summary>
		public AssemblyReferenceNode AssemblyReference
		{
			get { return new AssemblyReferenceNode(this); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Writes the settings to the file, creating its folder when needed.
		/// </summary>
		public void Save()
		{
			string directory = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
			Directory.CreateDirectory(directory);
			settings.Save(settingsFile);
		}
		#endregion
	}
}
