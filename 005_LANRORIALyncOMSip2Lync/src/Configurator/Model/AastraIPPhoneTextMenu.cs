/*
 * Models the XML of a phone text menu for XmlSerializer: AastraIPPhoneTextMenu and its nested
 * types map each property to an attribute, element or text node, and AastraPresenceMenu fills one
 * such menu and writes it to disk. A caller constructs AastraPresenceMenu, which sets the fixed
 * title and menu attributes, then calls AddPresenceMenuItem once per entry and finally SaveAsXml.
 * All values are strings written as given, and properties left null, including the item and soft
 * key lists, produce no attribute or element in the output.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.Model
{
    [Serializable]
    public class AastraIPPhoneTextMenu
    {
        [XmlAttribute("defaultIndex")]
        public string DefaultIndex { get; set; }
        [XmlAttribute("destroyOnExit")]
        public string DestroyOnExit { get; set; }
        [XmlAttribute(AttributeName = "style")]
        public string Style { get; set; }
        [XmlAttribute()]
        public string Beep { get; set; }
        [XmlAttribute()]
        public string Timeout { get; set; }
        [XmlAttribute()]
        public string LockIn { get; set; }
        [XmlAttribute("allowAnswer")]
        public string AllowAnswer { get; set; }
        [XmlAttribute("allowDrop")]
        public string AllowDrop { get; set; }
        [XmlAttribute("allowXfer")]
        public string AllowXfer { get; set; }
        [XmlAttribute("allowConf")]
        public string AllowConf { get; set; }
        [XmlAttribute("scrollContrain")]
        public string ScrollContrain { get; set; }
        [XmlAttribute("numberLaunch")]
        public string NumberLaunch { get; set; }
        [XmlAttribute("cancelAction")]
        public string CancelAction { get; set; }
        [XmlAttribute("wrapList")]
        public string WrapList { get; set; }

        /// <summary>
        /// Serialized as a Title element whose text is Value, with an optional wrap attribute.
        /// </summary>
        [XmlElement()]
        public MenuTitle Title { get; set; }
        /// <summary>
        /// Each list entry becomes its own repeated MenuItem or SoftKey element directly under the
        /// root, with no wrapping list element; a null list writes nothing.
        /// </summary>
        [XmlElement("MenuItem")]
        public List<MenuItem> MenuItems { get; set; }
        [XmlElement("SoftKey")]
        public List<Softkey> SoftKeys { get; set; }

        [Serializable]
        public class MenuTitle
        {
            [XmlAttribute("wrap")]
            public string Wrap { get; set; }
            [XmlText()]
            public string Value { get; set; }
            public MenuTitle(string v)
            {
                this.Value = v;
            }

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to create the object when
            /// reading XML back.
            /// </summary>
            public MenuTitle() { }
        }

        [Serializable]
        public class MenuItem
        {
            [XmlAttribute("base")]
            public string Base { get; set; }
            [XmlAttribute("icon")]
            public string Icon { get; set; }
            [XmlElement()]
            public string Prompt { get; set; }
            [XmlElement()]
            public string URI { get; set; }
            [XmlElement()]
            public ItemDial Dial { get; set; }
            [XmlElement("directDial")]
            public string DirectDial { get; set; }
            [XmlElement()]
            public string Selection { get; set; }
            [XmlElement()]
            public string GoodbyeLockInURI { get; set; }

            [Serializable]
            public class ItemDial
            {
                [XmlAttribute("line")]
                public string Line { get; set; }
                [XmlText()]
                public string Value { get; set; }
                public ItemDial(string v)
                {
                    this.Value = v;
                }

                public ItemDial() : base() { }
            }
        }

        [Serializable]
        public class IconList
        {
            [XmlElement("Icon")]
            public List<Icon> Icons { get; set; }

            [Serializable]
            public class Icon
            {
                [XmlAttribute("index")]
                public string Index { get; set; }
                [XmlText()]
                public string Value { get; set; }
                public Icon(string v)
                {
                    this.Value = v;
                }

                public Icon() : base() { }
            }
        }

        [Serializable]
        public class Softkey
        {
            [XmlElement("index")]
            public string Index { get; set; }
            [XmlElement()]
            public string Label { get; set; }
            [XmlElement()]
            public string URI { get; set; }
        }
    }

    public class AastraPresenceMenu
    {
        public AastraIPPhoneTextMenu Menu { get; set; }

        public AastraPresenceMenu()
        {
            // Title "Presence" without wrapping, timeout "0", numbered style and destroyOnExit
            // "yes" are set once here; MenuItems stays null until AddPresenceMenuItem runs.
            this.Menu = new AastraIPPhoneTextMenu();
            this.Menu.Title = new AastraIPPhoneTextMenu.MenuTitle("Presence");
            this.Menu.Title.Wrap = "no";
            this.Menu.Timeout = "0";
            this.Menu.Style = "numbered";
            this.Menu.DestroyOnExit = "yes";
        }

        /// <summary>
        /// Add a Presence Menu  Item
        /// </summary>
        public void AddPresenceMenuItem(string prompt, string dial)
        {
            // The list is created on the first added item, so a menu with no items serializes
            // without any MenuItem element.
            if (this.Menu.MenuItems == null)
                this.Menu.MenuItems = new List<AastraIPPhoneTextMenu.MenuItem>();

            // Each item carries the dial string twice: for dial "1234" URI becomes "Dial:1234" and
            // directDial "1234"; a null dial gives URI "Dial:" and no directDial element.
            var item = new AastraIPPhoneTextMenu.MenuItem();
            item.Prompt = prompt;
            item.URI = "Dial:" + dial;
            item.DirectDial = dial;
            this.Menu.MenuItems.Add(item);
        }

        /// <summary>
        /// Save Presence Menu to path as XML
        /// </summary>
        public bool SaveAsXml(string path)
        {
            // Null, empty or whitespace-only paths are rejected before FileInfo is built.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            var fi = new FileInfo(path);
            // CreateDirectory makes every missing parent folder and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(fi.DirectoryName);
            // FileMode.Create truncates an existing file, so the previous menu is replaced rather
            // than appended to.
            using (SafeFileStream fs = new SafeFileStream(fi.FullName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
            {
                // Serialization only happens when TryOpen, given a 20-second TimeSpan, returns
                // true; otherwise false is returned and nothing is written.
                if (fs.TryOpen(new TimeSpan(0, 0, 20)))
                {
                    XmlSerializer x = new XmlSerializer(typeof(AastraIPPhoneTextMenu));
                    // The root element takes the type name AastraIPPhoneTextMenu because the class
                    // has no XmlRoot attribute.
                    x.Serialize(fs.UnderlyingStream, this.Menu);
                    fs.Close();
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }
}
