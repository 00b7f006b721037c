/*
 * A bindable row for one address or connection entry, whose property changes are announced through
 * SetProperty from ViewModelBase. Three commands act on the shared Global.vpn object, and each is
 * created on first read and can always execute. SetChecked mirrors Selected into
 * Global.vpn.checked_ip_list as a 32-bit number and then saves that list. SetIpUse asks for this
 * Ip to be used. SaveMemo sends the memo text to one of two save methods, chosen by ProductType.
 */
using EldeTra.ViewModel;
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Input;

namespace EldeTra.VPNTool
{
    public class IpList: ViewModelBase
    {
        public string ProductType { get; set; }

        public string Ip { get; set; }

        public string ConnId { get; set; }

        public string Remain { get; set; }

        private bool _Finded;
        public bool Finded
        {
            get
            {
                return _Finded;
            }
            set
            {
                this.SetProperty(ref this._Finded, value, "Finded");
            }
        }

        private bool _Selected;
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                this.SetProperty(ref this._Selected, value, "Selected");
            }
        }

        private string _UsedTime;
        public string UsedTime
        {
            get
            {
                return _UsedTime;
            }
            set
            {
                this.SetProperty(ref this._UsedTime, value, "UsedTime");
            }
        }

        private string _Status;
        public string Status
        {
            get
            {
                return _Status;
            }
            set
            {
                this.SetProperty(ref this._Status, value, "Status");
            }
        }

        private string _Computer;
        public string Computer
        {
            get
            {
                return _Computer;
            }
            set
            {
                this.SetProperty(ref this._Computer, value, "Computer");
            }
        }

        #region SetChecked

        private ICommand _SetChecked;
        public ICommand SetChecked
        {
            get
            {
                return this._SetChecked ?? (this._SetChecked = new RelayCommand<object>(this.SetCheckedProcess, x => true));
            }
        }

        private void SetCheckedProcess(object obj)
        {
            var ipAddr = BitConverter.ToUInt32(IPAddress.Parse(Ip).GetAddressBytes(), 0);

            // The command doesn't toggle Selected; it acts on the value Selected already holds
            // when it runs.
            if (Selected)
            {
                Global.vpn.checked_ip_list.Add(ipAddr);
            }
            else
            {
                Global.vpn.checked_ip_list.Remove(ipAddr);
            }

            // The file is rewritten on every toggle, whether the entry was added or removed.
            Global.vpn.CheckedIpSaveToFile();
        }
        #endregion

        #region SetIpUse
        private ICommand _SetIpUse;
        public ICommand SetIpUse
        {
            get
            {
                return this._SetIpUse ?? (this._SetIpUse = new RelayCommand<object>(this.SetIpUseProcess, x => true));
            }
        }

        private void SetIpUseProcess(object obj)
        {
            Global.vpn.RequestUseIP(Ip);
        }

        #endregion

        #region Memo

        private string _Memo;
        public string Memo
        {
            get
            {
                return _Memo;
            }
            set
            {
                this.SetProperty(ref this._Memo, value, "Memo");
            }
        }

        private ICommand _SaveMemo;
        public ICommand SaveMemo
        {
            get
            {
                return this._SaveMemo ?? (this._SaveMemo = new RelayCommand<object>(this.SaveMemoProcess, x => true));
            }
        }

        private void SaveMemoProcess(object obj)
        {

            // A parameter that isn't a string is ignored, and nothing is saved.
            if (obj is string)
            {
                string value = obj as string;

                if(ProductType == "static")
                {
                    // xxxxxx@930
                    string[] idList = ConnId.Split('@');

                    // For a ConnId of "abc@930", the text after the first '@' is "930", and
                    // int.Parse turns it into the index 930. int.Parse throws if that text isn't a
                    // whole number.
                    if(idList[1] != null)
                    {
                        int index = int.Parse(idList[1]);
                        Global.vpn.SaveIPMemo(index, value);
                    }

                }
                else if (ProductType == "premium")
                {
                    // Any ProductType other than "static" or "premium" saves nothing.
                    Global.vpn.SaveIDMemo(ConnId, value);
                }


            }

        }

        #endregion
    }
}
