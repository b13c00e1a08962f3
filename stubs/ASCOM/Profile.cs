// Stand-in for the ASCOM Platform's ASCOM.Helper.Profile: keeps driver registrations in the
// current user's registry, under Software\ASCOM\<device type> Drivers\<driver id>.
using Microsoft.Win32;

namespace ASCOM.Helper
{
    public class Profile
    {
        public string DeviceTypeV;

        private string DriverKey(string driverId)
        {
            return @"Software\ASCOM\" + DeviceTypeV + @" Drivers\" + driverId;
        }

        public void Register(string driverId, string description)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DriverKey(driverId)))
            {
                key.SetValue("", description);
            }
        }

        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKey(driverId), false);
        }
    }
}
