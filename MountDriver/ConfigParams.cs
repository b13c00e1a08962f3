/*
 * Stores the public fields and properties marked with [Persist] as string values under a per-class
 * subkey of the current user's registry key. Reading uses each member's current value as the
 * default, so a missing entry leaves that member unchanged. Values are written with ToString and
 * read back with the matching Parse. Only string, double, short, int, bool and DateTime members
 * are supported; other types throw NotImplementedException. ConfigParams holds the driver
 * settings, with defaults in its field initialisers, and Load is its public way to get one.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.IO.Ports;

namespace MountDriver
{
    /// <summary>
    /// Subclasses name their subkey through GetSubKey and decide when to call ReadAll and SaveAll.
    /// </summary>
    public abstract class RegistryPersistedObject
    {
        private const string sRegKeyName = @"Software\SupaTrackASCOMDriver\";

        protected abstract string GetSubKey();

        /// <summary>
        /// Falls back to CreateSubKey when the key is missing, so even a read can create the key;
        /// callers dispose the returned key.
        /// </summary>
        private RegistryKey GetRegKey(bool bWriteAccess)
        {
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(sRegKeyName + GetSubKey(), bWriteAccess);
            
            if (subKey == null)
            {
                subKey = Registry.CurrentUser.CreateSubKey(sRegKeyName + GetSubKey());
            }

            return subKey;
        }

        private string ReadValue(string name, string defaultVal)
        {
            using (RegistryKey subKey = GetRegKey(false))
            {
                // GetValue returns the default when the value is absent, so a first run reads the
                // field initialiser values.
                return subKey.GetValue(name, defaultVal).ToString();
            }
        }

        private double Read(string name, double defaultVal)
        {
            // ToString and Parse both use the current culture, so the round trip holds only while
            // that culture is unchanged.
            return double.Parse(ReadValue(name, defaultVal.ToString()));
        }

        private Int16 Read(string name, Int16 defaultVal)
        {
            return Int16.Parse(ReadValue(name, defaultVal.ToString()));
        }

        private Int32 Read(string name, Int32 defaultVal)
        {
            return Int32.Parse(ReadValue(name, defaultVal.ToString()));
        }

        private Boolean Read(string name, Boolean defaultVal)
        {
            return Boolean.Parse(ReadValue(name, defaultVal.ToString()));
        }

        private string Read(string name, string defaultVal)
        {
            return ReadValue(name, defaultVal);
        }

        private DateTime Read(String name, DateTime defaultVal)
        {
            return DateTime.Parse(ReadValue(name, defaultVal.ToString()));
        }

        /// <summary>
        /// Every value is stored as registry text, whatever its type.
        /// </summary>
        private void Write(string name, object value)
        {
            WriteValue(name, value.ToString());
        }

        private void WriteValue(string name, string p)
        {
            using (RegistryKey subKey = GetRegKey(true))
            {
                subKey.SetValue(name, p);
            }
        }

        /// <summary>
        /// GetProperties and GetFields without flags return only public members, so a [Persist]
        /// mark on a private member is ignored.
        /// </summary>
        protected void ReadAll()
        {
            Type myType = this.GetType();

            foreach (PropertyInfo pi in myType.GetProperties())
            {
                if (HasPersistAttribute(pi))
                {
                    ReadItem(pi);
                }
            }

            foreach (FieldInfo fi in myType.GetFields())
            {
                if (HasPersistAttribute(fi))
                {
                    ReadItem(fi);
                }
            }
        }

        /// <summary>
        /// Dispatches on the full type name; C# aliases such as bool and int resolve to
        /// System.Boolean and System.Int32, so they match. Example: Elevation, 50 by default, is
        /// read as Read("Elevation", 50.0), which gives 50 unless the registry holds another value.
        /// </summary>
        private void ReadItem(MemberInfo fi)
        {
            switch (GetType(fi))
            {
                case "System.String":
                    SetValue(fi, Read(fi.Name, (string)GetValue(fi)));
                    break;
                case "System.Double":
                    SetValue(fi, Read(fi.Name, (double)GetValue(fi)));
                    break;
                case "System.Int16":
                    SetValue(fi, Read(fi.Name, (Int16)GetValue(fi)));
                    break;
                case "System.Int32":
                    SetValue(fi, Read(fi.Name, (Int32)GetValue(fi)));
                    break;
                case "System.Boolean":
                    SetValue(fi, Read(fi.Name, (Boolean)GetValue(fi)));
                    break;
                case "System.DateTime":
                    SetValue(fi, Read(fi.Name, (DateTime)GetValue(fi)));
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Uses FullName, so nullable or enum members fall into the callers' default branch.
        /// </summary>
        private string GetType(MemberInfo fi)
        {
            if (fi is FieldInfo)
            {
                return ((fi as FieldInfo).FieldType).FullName;
            }

            if (fi is PropertyInfo)
            {
                return ((fi as PropertyInfo).PropertyType).FullName;
            }

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Protected so Clone can write into another instance.
        /// </summary>
        protected void SetValue(MemberInfo fi, object p)
        {
            if (fi is FieldInfo)
            {
                (fi as FieldInfo).SetValue(this, p);
                return;
            }

            if (fi is PropertyInfo)
            {
                (fi as PropertyInfo).SetValue(this, p, null);
                return;
            }

            throw new Exception("The method or operation is not implemented.");
        }

        protected object GetValue(MemberInfo fi)
        {
            if (fi is FieldInfo)
            {
                return (fi as FieldInfo).GetValue(this);
            }

            if (fi is PropertyInfo)
            {
                return (fi as PropertyInfo).GetValue(this, null);
            }

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// GetCustomAttributes(false) ignores inherited attributes, so the mark must be on the
        /// member's own declaration.
        /// </summary>
        protected Boolean HasPersistAttribute(FieldInfo fieldInfo)
        {
            return HasPersistAttributeInSet(fieldInfo.GetCustomAttributes(false));
        }

        private bool HasPersistAttributeInSet(object[] p)
        {
            foreach (var attr in p)
            {
                if (attr is PersistAttribute)
                {
                    return true;
                }
            }
            return false;
        }

        protected Boolean HasPersistAttribute(PropertyInfo propInfo)
        {
            return HasPersistAttributeInSet(propInfo.GetCustomAttributes(false));
        }
        
        /// <summary>
        /// Writes every marked member and creates the subkey when needed.
        /// </summary>
        protected void SaveAll()
        {
            Type myType = this.GetType();

            foreach (PropertyInfo pi in myType.GetProperties())
            {
                if (HasPersistAttribute(pi))
                {
                    WriteItem(pi);
                }
            }

            foreach (FieldInfo fi in myType.GetFields())
            {
                if (HasPersistAttribute(fi))
                {
                    WriteItem(fi);
                }
            }
        }

        /// <summary>
        /// Accepts the same types as ReadItem, so nothing is saved that cannot be read back.
        /// </summary>
        private void WriteItem(MemberInfo fi)
        {
            switch (GetType(fi))
            {
                case "System.String":
                case "System.Double":
                case "System.Int16":
                case "System.Int32":
                case "System.Boolean":
                case "System.DateTime":
                    Write(fi.Name, GetValue(fi));
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
    }

    public class ConfigParams : RegistryPersistedObject
    {
        /// <summary>
        /// Private, so instances come only from Load and Clone.
        /// </summary>
        private ConfigParams()
        {
        }

        /// <summary>
        /// Field initialisers supply the defaults first, and ReadAll then replaces those that have
        /// registry values.
        /// </summary>
        public static ConfigParams Load()
        {
            ConfigParams config = new ConfigParams();
            config.LoadFromRegistry();
            return config;
        }

        protected override string GetSubKey()
        {
            return "Config";
        }

        /// <summary>
        /// Calling it again discards unsaved changes to marked members.
        /// </summary>
        public void LoadFromRegistry()
        {
            ReadAll();
        }

        [Persist]
        public Double Elevation = 50d;
        [Persist]
        public Double FocalLength = 1000d;
        [Persist]
        public Double ApertureArea = 10000d;
        [Persist]
        public Int16 SlewSettleTime;
        [Persist]
        public String ComPort = "COM1";
        [Persist]
        public bool UseAccurateSlewing;
        [Persist]
        public bool UseNStarAlignment;
        [Persist]
        public Double ApertureDiameter = 100d;
        [Persist]
        public Double Latitude = 51;
        [Persist]
        public Double Longitude = -1;
        /// <summary>
        /// Same default as the altitude limit in AxisController.
        /// </summary>
        [Persist]
        public Double AltitudeLimit = 80;
        /// <summary>
        /// Same as the highest rate SanitiseRate allows.
        /// </summary>
        [Persist]
        public int AccurateSlewingMaxRate = 800;

        public void Save()
        {
            SaveAll();
        }

        /// <summary>
        /// Copies the marked members through reflection without touching the registry. Every
        /// supported type is a value type or an immutable string, so the copy shares no mutable
        /// state. Unmarked members keep their initialisers.
        /// </summary>
        internal ConfigParams Clone()
        {
            ConfigParams result = new ConfigParams();

            Type myType = this.GetType();

            foreach (PropertyInfo pi in myType.GetProperties())
            {
                if (HasPersistAttribute(pi))
                {
                    result.SetValue(pi, GetValue(pi));
                }
            }

            foreach (FieldInfo fi in myType.GetFields())
            {
                if (HasPersistAttribute(fi))
                {
                    result.SetValue(fi, GetValue(fi));
                }
            }

            return result;
        }
    }
}
