using System;
using Microsoft.Win32;

namespace Minecraft_Cacher
{
    public class RegistryKeyEditor
    {
        RegistryKey ApplicationKey;

        public RegistryKeyEditor(RegistryKey MainKey, string KeyPath)
        {
            // Always opens under the current user and ignores MainKey; creates the path if absent.
            ApplicationKey = Registry.CurrentUser.CreateSubKey(KeyPath);
        }

        public object ReadKey(string KeyName, RegistryValueKind KeyType, string DefaultValue)
        {
            try
            {
                if (ApplicationKey != null)
                {
                    // A stored value is returned as the registry holds it, whatever its kind.
                    object KeyValue = ApplicationKey.GetValue(KeyName);
                    if (KeyValue != null)
                    {
                        return KeyValue;
                    }
                    else
                    {
                        //Assume the key does not exist
                        ApplicationKey.SetValue(KeyName, DefaultValue, KeyType);
                        return DefaultValue;
                    }
                }
                // Callers get false, the stored value, the default, or an Exception, so check the
                // returned type.
                return false;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        public object WriteKey(string KeyName, RegistryValueKind KeyType, string KeyValue)
        {
            try
            {
                //Add the value to the application key
                ApplicationKey.SetValue(KeyName, KeyValue, KeyType);
                // Returns true on success, or the thrown Exception, never false.
                return true;
            }
            catch (Exception e)
            {
                return e;
            }
        }
    }
}
