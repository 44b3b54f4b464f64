/*
 * Keeps application settings in an XML document held by the one shared Values instance, with one
 * child element of the root per Parameters name and its text in a value attribute. Load reads
 * config.xml beside the executable and guarantees a root element, so it must run before any
 * indexer or Save; until then DocumentElement is null. The typed indexers read through
 * GetValueOrDefault. Only the string indexer writes, through SetOrCreateValue, and changes reach
 * disk only when Save is called.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml;
using BrileDex.iDSecure.Tools;

namespace RemoteBio
{
    public class ConfigRemoteBio
    {
        public const int DefaultPort = 8181;
        /// <summary>
        /// The private constructor makes this the only instance, so every caller shares one
        /// document.
        /// </summary>
        static public readonly ConfigRemoteBio Values = new ConfigRemoteBio();

        private XmlDocument document = new XmlDocument();

        ConfigRemoteBio()
        {

        }

        private string FileName { get; set; }

        /// <summary>
        /// Setting creates the element and attribute if they are absent; getting returns cDefault
        /// when either is missing.
        /// </summary>
        public string this[Parameters prm, string cDefault = null]
        {
            get { return GetValueOrDefault(prm, cDefault); }
            set { SetOrCreateValue(prm, value); }
        }

        public int this[Parameters prm, int nDefault]
        {
            get
            {
                try
                {
                    var sValue = GetValueOrDefault(prm, nDefault.ToString());
                    var nValue = nDefault;
                    // Unparsable text falls back to the default: "42" gives 42, while "abc" or ""
                    // gives nDefault.
                    if (Int32.TryParse(sValue, out nValue))
                    { 
                        return nValue;
                    }
                }
                catch (Exception)
                {
                }

                return nDefault;
            }
        }

        public bool this[Parameters prm, bool lDefault]
        {
            get
            {
                bool lValue;
                // Boolean.TryParse accepts only true or false, in any case, so a stored "1" yields
                // lDefault.
                if (Boolean.TryParse(GetValueOrDefault(prm, lDefault.ToString()), out lValue))
                {
                    return lValue;
                }

                return lDefault;
            }
        }

        private void SetOrCreateValue(Parameters node, string value)
        {
            // The enum name is used as an XPath relative to the root, so the first child element
            // with that name is taken.
            var attr = document.DocumentElement.SelectSingleNode(node.ToString());

            if (attr == null)
            { 
                attr = document.CreateNode(XmlNodeType.Element, node.ToString(), "");
                document.DocumentElement.AppendChild(attr);
            }

            var att = attr.Attributes["value"];
            if (att == null)
            {
                att = document.CreateAttribute("value");
                attr.Attributes.Append(att);
            }

            att.Value = value;
        }

        private string GetValueOrDefault(Parameters node, string cDefault = null)
        {
            var attr = document.DocumentElement.SelectSingleNode(node.ToString());
            if (attr == null)
                return cDefault;

            var att = attr.Attributes["value"];
            if (att == null)
                return cDefault;

            return att.Value;
        }
        public void Load(bool lReload = false)
        {
            try
            {
                // The file is read only on the first call or when lReload is set; a reload with no
                // file present keeps the current document.
                if (FileName == null || lReload)
                {
                    FileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath.ToString()), "config.xml");
                    Logger.AddLog("Lendo Configurações: " + FileName, EventLogEntryType.Information, false);

                    document.XmlResolver = null;
                    if(File.Exists(FileName))
                        document.Load(FileName);
                }
            }
            catch (XmlException ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Warning, false);

                // A malformed file is replaced by an empty document, while other failures keep
                // whatever was already loaded.
                document = new XmlDocument();
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Error, false);
            }
            
            if (document.DocumentElement == null) 
            {
                XmlElement root = document.CreateElement("Config");
                document.AppendChild(root);
            }
        }

        public bool Save()
        {
            try
            {
                // Without a prior Load there is no path, so nothing is written.
                if (FileName == null)
                    return false;

                Logger.AddLog("Gravando configurações: " + FileName, EventLogEntryType.Information, false);
                document.Save(FileName);

                return true;
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Error, false);
                return false;
            }
        }
    }
}
