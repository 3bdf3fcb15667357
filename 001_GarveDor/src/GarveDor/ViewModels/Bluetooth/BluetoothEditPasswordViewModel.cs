using Plugin.BLE.Abstractions.Contracts;
using GarveDor.Helpers;
using GarveDor.Models;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GarveDor.ViewModels
{
    public class BluetoothEditPasswordViewModel : BaseBluetoothViewModel
    {
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public bool IsEditing { get; set; }

        public BluetoothEditPasswordViewModel(ref BluetoothDevice device, bool isEditing) : base(ref device)
        {
            CurrentPassword = Settings.GetPasswordBySn(_device.SerialNumber);
            NewPassword = CurrentPassword;
            IsEditing = isEditing;
        }

        public async Task<bool> SaveNewPassword()
        {
            if (!IsEditing)
            {
                /* Just stash password in the settings so we don't need to prompt the user again */
                Settings.SetPasswordBySn(_device.SerialNumber, CurrentPassword);
                return true;
            }

            /* See if our current password is a known 'special' password (which is being incorrectly passed via Settings) 
                and if so, convert it to an actual password (byte[]) */
            string currPassword = (CurrentPassword ?? "");
            byte[] passwordBytes = null;

            /* Old Base64 password? */
            if (currPassword.Length == 12)
            {
                try
                {
                    passwordBytes = Convert.FromBase64String(currPassword);
                }
                catch
                {
                    passwordBytes = null;
                }

                while (passwordBytes != null)
                {
                    /* Base64 of hash? */
                    bool found = false;
                    for (int i = 0; i < 4; i++)
                    {
                        var hash = MasterHash.Generate(_device.SerialNumber, passwordBytes, DateTime.UtcNow.AddDays(-i));
                        if (hash.Take(9).SequenceEqual(passwordBytes))
                        {
                            /* Use non-Base64 hash! */
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        /* Use current password! */
                        passwordBytes = MasterHash.Generate(_device.SerialNumber);
                    }
                    else
                    {
                        /* Something went wrong! */
                        passwordBytes = null;
                    }

                    break;
                }
            }

            if (passwordBytes == null)
            {
                /* Just send the old password as a plain string */
                passwordBytes = Encoding.UTF8.GetBytes(currPassword);
            }

            try
            {
                IService service = await GetServiceAsync(_device.Device, _uuids.DevicePassword_Service_UUID);
                if (service == null || !await WriteToCharacteristicAsync(service, _uuids.Enter_Password_UUID, passwordBytes))
                    return false;

                byte[] tmp = await ReadCharacteristicAsync(service, _uuids.Enter_Password_UUID);
                if (tmp == null || Encoding.UTF8.GetString(tmp) != "Unlocked")
                    return false;

                /* Trim the new password of any leading/trailing spaces */
                NewPassword = NewPassword == null ? "" : NewPassword.Trim();

                /* Send new password */
                passwordBytes = Encoding.UTF8.GetBytes(NewPassword.Trim());
                if (!await WriteToCharacteristicAsync(service, _uuids.Change_Password_UUID, passwordBytes))
                    return false;

                tmp = await ReadCharacteristicAsync(service, _uuids.Change_Password_UUID);
                if (tmp == null || Encoding.UTF8.GetString(tmp) != "OK")
                    return false;

                /* Save new password to settings */
                Settings.SetPasswordBySn(_device.SerialNumber, NewPassword);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
