/*
 * Bindable settings object in which every setter goes through Set. CallerMemberName supplies the
 * property name, so setting Port raises "Port".
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 网络设置：服务地址、更新地址与启动选项
    /// </summary>
    public class Settings : INotifyPropertyChanged
    {
        string _ipAddress;
        int _port;
        string _updateUrl;
        bool _startUpOnAppSystemStart;
        bool _startServiceOnLogin;
        bool _loginOnAppStart;

        public event PropertyChangedEventHandler PropertyChanged;

        public string IpAddress { get => _ipAddress; set => Set(ref _ipAddress, value); }

        public int Port { get => _port; set => Set(ref _port, value); }

        public string UpdateUrl { get => _updateUrl; set => Set(ref _updateUrl, value); }

        public bool StartUpOnAppSystemStart { get => _startUpOnAppSystemStart; set => Set(ref _startUpOnAppSystemStart, value); }

        public bool StartServiceOnLogin { get => _startServiceOnLogin; set => Set(ref _startServiceOnLogin, value); }

        public bool LoginOnAppStart { get => _loginOnAppStart; set => Set(ref _loginOnAppStart, value); }

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // There is no equality check, so assigning the same value still raises the event. The
            // field is written before the event, so handlers read the new value.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
