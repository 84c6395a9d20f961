/*
 * Lists the LCD panels found when the window loads, plus any plugged in later, in a collection
 * bound to DeviceList, and sends a firmware file chosen by the user to the selected panel.
 * Window_Loaded hands OnDeviceChange to WinUsb.GetAllDev, so later plug events arrive through that
 * callback. Update_Click reads the selection and reports the result in StatusText.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using UpdateLCDFW.models;

namespace UpdateLCDFW
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ObservableCollection<WinDeviceExt> devices = new ObservableCollection<WinDeviceExt>();

        public MainWindow()
        {
            InitializeComponent();
            DeviceList.ItemsSource = devices;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WinUsb.GetAllDev(OnDeviceChange).ForEach(devices.Add);
        }

        // A panel plugged in while the program runs, from the WMI watcher's thread.
        private void OnDeviceChange(WinDevice winDevice)
        {
            // WPF lets only the UI thread change a collection bound to ItemsSource, so the add is
            // marshalled with Dispatcher.Invoke. The new WinUsb is built from the event's device.
            Dispatcher.Invoke(() => devices.Add(new WinDeviceExt()
            {
                Vid = winDevice.Vid,
                Pid = winDevice.Pid,
                SN = winDevice.SN,
                Status = winDevice.Status,
                WinUsb = new WinUsb(winDevice)
            }));
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            WinDeviceExt device = DeviceList.SelectedItem as WinDeviceExt;
            // SelectedItem is null when no row is selected.
            if (device == null)
            {
                StatusText.Text = "Select a panel first.";
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel
            // (false) and null as no file.
            if (dialog.ShowDialog(this) == true)
            {
                StatusText.Text = device.WinUsb.FirmwareUpdate(dialog.FileName) ? "Firmware update sent." : "Firmware update failed.";
            }
        }
    }
}
