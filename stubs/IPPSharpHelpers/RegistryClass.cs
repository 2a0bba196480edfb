// Stand-in for the maker's helper library IPPSharpHelpers: string values of one application,
// kept under HKEY_CURRENT_USER\Software\<application name>.
using Microsoft.Win32;

namespace IPPSharpHelpers
{
    public class RegistryClass
    {
        readonly string _keyPath;

        public RegistryClass(string applicationName)
        {
            _keyPath = @"Software\" + applicationName;
        }

        public string GetRegKey(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath))
                return key?.GetValue(name) as string;
        }

        public void SetRegKey(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
                key.SetValue(name, value);
        }
    }
}
