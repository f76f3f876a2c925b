/*
 * Holds one contact's presence and profile data (name, URI, availability, activity text, notes,
 * contact fields and phones) and gives any serializable object a deep copy. Clone copies by
 * writing the whole object graph to memory with binary serialization and reading it back, so the
 * copy shares no lists or nested objects with the source. PresenceInfo and its nested PhoneInfo
 * carry the Serializable attribute, which Clone's type check needs. The note properties turn plain
 * text into XML fragments by escaping it and formatting it into fixed templates.
 */
using System.Collections.Generic;
using System;
using System.Collections.Specialized;
using Microsoft.Rtc.Collaboration.Presence;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace LANRORIA.Lync.OMSip2Lync
{
    /// <summary>
    /// As an extension method, Clone applies to any T. Every object reachable from the source must
    /// also be serializable, or the serializer throws while writing.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Perform a deep Copy of the object.
        /// </summary>
        /// <typeparam name="T">The type of object being copied.</typeparam>
        /// <param name="source">The object instance to copy.</param>
        /// <returns>The copied object.</returns>
        public static T Clone<T>(this T source)
        {
            // The check uses the compile-time type T, not the runtime type of source. Because it
            // runs before the null check, a null source of a non-serializable T still throws.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, source);
                // Serialize leaves the position at the end of the stream. Without this rewind,
                // Deserialize would find no data and fail.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Without this attribute, Clone rejects PresenceInfo. With it, the copy gets new Phones and
    /// Activity lists rather than shared references.
    /// </summary>
    [Serializable]
    public class PresenceInfo : IDisposable
    {
        /// <summary>
        /// The members have explicit integer values. Casting a number to this enum names a member
        /// only on an exact match; for any other number, ToString prints the digits.
        /// </summary>
        public enum PresenceAvailability
        {
            None = 0,
            Online = 3000,
            IdleOnline = 4500,
            Busy = 6000,
            IdleBusy = 7500,
            DoNotDisturb = 9000,
            BeRightBack = 12000,
            Away = 15000,
            Offline = 18000,
            Unknown = -1,
        }

        /// <summary>
        /// Both templates are String.Format patterns with a single {0} slot. Any other literal
        /// brace added to them would have to be doubled, or Format throws.
        /// </summary>
        public const string c_noteXml = "<note xmlns=\"http://schemas.microsoft.com/2006/09/sip/note\" ><body type=\"personal\" uri=\"\" >{0}</body></note>";
        public const string c_outofofficenoteXml = "<note xmlns=\"http://schemas.microsoft.com/2006/09/sip/note\" ><body type=\"OOF\" uri=\"\" >{0}</body></note>";

        private string m_sName;
        private string m_UserUri;
        private List<LocalizedString> m_sActivity;
        private PresenceAvailability m_eAvailability;
        private string m_sNote;
        private string m_sOutOfOfficeNote;
        private string m_sEmailAddress;
        private string m_sLocation;
        private string m_sTitle;
        private string m_sPhotoUri;
        private List<PhoneInfo> m_lstPhones;

        public PresenceInfo()
        {
        }

        public override string ToString()
        {
            // For example, UserUri "sip:user" with Availability Busy gives "sip:user=Busy". A null
            // UserUri gives "=Busy".
            return string.Format("{0}={1}", this.UserUri, this.Availability.ToString());
        }

        public string Name
        {
            get
            {
                return m_sName;
            }
            set
            {
                m_sName = value;
            }
        }
        public string UserUri
        {
            get
            {
                return m_UserUri;
            }
            set
            {
                m_UserUri = value;
            }
        }
        public List<LocalizedString> Activity
        {
            get
            {
                return m_sActivity;
            }
            set
            {
                m_sActivity = value;
            }
        }
        public PresenceAvailability Availability
        {
            get
            {
                return m_eAvailability;
            }
            set
            {
                m_eAvailability = value;
            }
        }
        /// <summary>
        /// This auto-property has no initial value and stays null until a caller assigns it.
        /// </summary>
        public StringCollection PresenceStateXml
        {
            get;
            set;
        }

        public string NoteXml
        {
            get
            {
                // The note is XML-escaped and inserted into the body element; a null note yields an
                // empty body.
                return String.Format(c_noteXml, System.Security.SecurityElement.Escape(m_sNote));
            }
        }

        public string Note
        {
            get
            {
                return m_sNote;
            }
            set
            {
                m_sNote = value;
            }
        }
        public string OutOfOfficeNoteXml
        {
            get
            {
                // For example, an out-of-office note "A & B" becomes "A &amp; B" inside a body
                // element of type OOF.
                return String.Format(c_outofofficenoteXml, System.Security.SecurityElement.Escape(m_sOutOfOfficeNote));
            }
        }

        public string OutOfOfficeNote
        {
            get
            {
                return m_sOutOfOfficeNote;
            }
            set
            {
                m_sOutOfOfficeNote = value;
            }
        }
        public string EmailAddress
        {
            get
            {
                return m_sEmailAddress;
            }
            set
            {
                m_sEmailAddress = value;
            }
        }
        public string Location
        {
            get
            {
                return m_sLocation;
            }
            set
            {
                m_sLocation = value;
            }
        }
        public string Title
        {
            get
            {
                return m_sTitle;
            }
            set
            {
                m_sTitle = value;
            }
        }
        public string PhotoUri
        {
            get
            {
                return m_sPhotoUri;
            }
            set
            {
                m_sPhotoUri = value;
            }
        }

        /// <summary>
        /// The getter creates the list on first read, so callers can add phones without a null
        /// check. Assigning null makes the next read create a new empty list.
        /// </summary>
        public List<PhoneInfo> Phones
        {
            get
            {
                if (m_lstPhones == null)
                {
                    m_lstPhones = new List<PhoneInfo>();
                }
                return m_lstPhones;
            }
            set
            {
                m_lstPhones = value;
            }
        }

        [Serializable]
        public class PhoneInfo : IDisposable
        {
            private string m_sNumber;
            private string m_sType;
            private string m_sUri;

            public PhoneInfo()
            {
            }

            /// <summary>
            /// For example, PhoneInfo(null, "work", "tel:+123") stores "+123" as Number and keeps
            /// the full string as Uri. The prefix match is case-sensitive, so "TEL:+123" leaves
            /// Number null.
            /// </summary>
            public PhoneInfo(string arg_number, string arg_type, string arg_uri)
            {
                this.Number = arg_number;
                this.Type = arg_type;
                this.Uri = arg_uri;

                if (string.IsNullOrEmpty(arg_number) && !string.IsNullOrEmpty(arg_uri) && arg_uri.StartsWith("tel:"))
                {
                    // The first colon is the one ending "tel:", so everything after the prefix is
                    // kept, including any later colons.
                    this.Number = arg_uri.Substring(arg_uri.IndexOf(":") + 1);
                }
            }

            /// <summary>
            /// This returns null when no number was given and the URI did not start with "tel:".
            /// </summary>
            public override string ToString()
            {
                return this.Number;
            }

            public string Number
            {
                get
                {
                    return m_sNumber;
                }
                set
                {
                    m_sNumber = value;
                }
            }
            public string Type
            {
                get
                {
                    return m_sType;
                }
                set
                {
                    m_sType = value;
                }
            }
            public string Uri
            {
                get
                {
                    return m_sUri;
                }
                set
                {
                    m_sUri = value;
                }
            }

            /// <summary>
            /// The fields are only strings, so there is nothing to release. The object stays usable
            /// after Dispose.
            /// </summary>
            public void Dispose()
            {
                
            }
        }

        /// <summary>
        /// All fields hold strings, lists and an enum, so nothing is released here. The instance
        /// stays usable after Dispose.
        /// </summary>
        public void Dispose()
        {
            
        }

    }
}
