/*
 * Keeps one assembly reference in the settings XML as a child of the document root, found or
 * created on construction. The name is the element's text. Setting the name also records an
 * IsLocal attribute. The attribute helpers read an absent or empty value as null and treat a null
 * write as removal.
 */
using System;
using System.Windows.Forms;
using System.Xml;

using QuanoDor.Controls.EntryPoint;

namespace QuanoDor.SoltaDor
{
	public class AssemblyReferenceNode
	{
		internal const string NODE_NAME = "AssemblyReference";
		private SettingsManager settingsManager;
		private XmlElement rootElement;

		internal AssemblyReferenceNode(SettingsManager settingsManager)
		{
			this.settingsManager = settingsManager;
			rootElement = (XmlElement)settingsManager.Settings.DocumentElement.SelectSingleNode(NODE_NAME);
			// Creating the element when it is absent lets every accessor assume rootElement is
			// set.
			if(rootElement == null)
			{
				rootElement = this.settingsManager.Settings.CreateElement(NODE_NAME);
				settingsManager.Settings.DocumentElement.AppendChild(rootElement);
			}		
		}

		public SettingsManager SettingsManager
		{
			get
			{
				return settingsManager;
			}
		}

		protected XmlElement RootElement
		{
			get
			{
				return rootElement;
			}
		}

		public bool IsLocal
		{
			// A missing attribute comes back as null, which Convert.ToBoolean turns into false.
			get { return Convert.ToBoolean(GetAttribute("IsLocal")); }
			set { SetAttribute("IsLocal", value.ToString().ToLower()); }
		}

		public string AssemblyName
		{
			get { return rootElement.InnerText; }
			set 
			{
				rootElement.InnerText = value;
				try
				{
					// For example, "Lib.dll" sets IsLocal true and "C:\Lib.dll" sets it false; if
					// the check throws, IsLocal keeps its earlier value.
					if(System.IO.Path.IsPathRooted(value))
						IsLocal = false;
					else 
						IsLocal = true;
				}
				catch (Exception) {}
			}
		}

		protected virtual string GetAttribute(string key)
		{
			string value = rootElement.GetAttribute(key);
			if(value.Equals(""))
				return null;
			return value;
		}

		protected virtual void SetAttribute(string key, string value)
		{
			if(value == null)
			{
				DeleteAttribute(key);
				return;
			}
			XmlAttribute attribute = rootElement.GetAttributeNode(key);
			if(attribute != null)
			{
				attribute.Value = value;
				return;
			}
			rootElement.SetAttribute(key, value);
		}

		protected virtual void DeleteAttribute(string key)
		{
			XmlAttribute attribute = rootElement.GetAttributeNode(key);
			if(attribute != null)
			{
				rootElement.Attributes.Remove(attribute);
			}
		}

	}
}
