using MountDriver;

namespace DalneLia
{
    // The virtual handset's window position and options, kept in the registry between runs.
    public class VirtualHandsetSettings : RegistryPersistedObject
    {
        [Persist]
        public int X;
        [Persist]
        public int Y;
        [Persist]
        public int Transparency;
        [Persist]
        public bool TopMost;

        /// <summary>
        /// The subkey name these fields are stored under; changing it separates them from values
        /// already saved under the old name.
        /// </summary>
        protected override string GetSubKey()
        {
            return "VirtualHandset";
        }

        public void LoadFromRegistry()
        {
            ReadAll();
        }

        public void Save()
        {
            SaveAll();
        }
    }
}
