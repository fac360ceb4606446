using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using LordeTor.Models;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer;

namespace LordeTor.Services
{
    /// <summary>
    /// Prints a move's label: the QR code of its id, a line per box type with its count and the route.
    /// </summary>
    public class PrintManager
    {
        private readonly Page _page;

        public MoveItem EditMove { get; set; }
        public List<VirtualBox> virtualBoxes { get; set; } = new List<VirtualBox>();

        public enum ConnectionType
        {
            Network,
            Bluetooth
        }

        public PrintManager(Page page)
        {
            _page = page;
        }

        /// <summary>
        /// Sends the move's label to the printer at the given address; false when it could not be printed.
        /// </summary>
        public bool PrintTestLabel(ConnectionType connectionType, string macAdress)
        {
            Connection thePrinterConn = null;
            try
            {
                thePrinterConn = connectionType == ConnectionType.Network
                    ? new TcpConnection(macAdress, 9100)
                    : DependencyService.Get<IConnectionManager>().GetBluetoothConnection(macAdress);

                // Open the connection - physical connection is established here.
                thePrinterConn.Open();

                var tools = (ToolsUtil)ZebraPrinterFactory.GetInstance(thePrinterConn);
                tools.SendCommand(CreateLabel());
                return true;
            }
            catch (Exception e)
            {
                _page.DisplayAlert("Error", e.Message, "OK");
                return false;
            }
            finally
            {
                try
                {
                    thePrinterConn?.Close();
                }
                catch (ConnectionException)
                {
                }
            }
        }

        private string CreateLabel()
        {
            var label = new StringBuilder();
            label.Append("^XA\r\n");
            label.Append("^FO50,50\r\n^BQN,2,5\r\n^FDMM,A" + EditMove.idMove + "^FS\r\n");
            int top = 50;
            foreach (var box in virtualBoxes.Where(c => c.Count > 0))
            {
                label.Append("^FO236," + top + "^A0,N,50,35^FD" + box.boxName + ": " + box.Count + "^FS\r\n");
                top += 70;
            }
            label.Append("^FO20," + Math.Max(top, 212) + "^A0,N,120,50^FD" + EditMove.RouteName + "^FS\r\n");
            label.Append("^XZ");
            return label.ToString();
        }
    }
}
