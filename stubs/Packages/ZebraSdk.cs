// Stand-in for the Zebra printer SDK (Zebra.Sdk): a TCP connection over a real socket, a printer
// that sends commands as UTF-8 through its connection, and the discovery types.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Comm
{
    public interface Connection
    {
        bool Connected { get; }

        void Open();

        void Close();

        void Write(byte[] data);
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }

        public ConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class TcpConnection : Connection
    {
        readonly string address;
        readonly int port;
        TcpClient client;

        public TcpConnection(string address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public bool Connected => client != null && client.Connected;

        public void Open()
        {
            if (Connected)
            {
                return;
            }
            var fresh = new TcpClient();
            try
            {
                fresh.ConnectAsync(address, port).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is SocketException || ex is ArgumentException)
            {
                fresh.Dispose();
                throw new ConnectionException("Could not connect to " + address + ":" + port + ": " + ex.Message, ex);
            }
            client = fresh;
        }

        public void Write(byte[] data)
        {
            if (!Connected)
            {
                throw new ConnectionException("The connection to " + address + ":" + port + " is not open");
            }
            try
            {
                var stream = client.GetStream();
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                throw new ConnectionException("Write to " + address + ":" + port + " failed: " + ex.Message, ex);
            }
        }

        public void Close()
        {
            client?.Dispose();
            client = null;
        }
    }
}

namespace Zebra.Sdk.Printer
{
    public enum PrinterLanguage
    {
        ZPL,
        CPCL,
        LINE_PRINT
    }

    public interface ToolsUtil
    {
        void SendCommand(string command);
    }

    public interface ZebraPrinter : ToolsUtil
    {
        PrinterLanguage PrinterControlLanguage { get; }

        Connection Connection { get; }
    }

    public static class ZebraPrinterFactory
    {
        public static ZebraPrinter GetInstance(Connection connection)
        {
            // Nothing is sent over the connection here, so it need not be open yet; the SDK's
            // GetInstance asks the printer for its language over an open connection.
            return new ConnectedPrinter(connection ?? throw new ArgumentNullException(nameof(connection)));
        }
    }

    class ConnectedPrinter : ZebraPrinter
    {
        public ConnectedPrinter(Connection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// This is always ZPL, whatever the printer is set to, because no language query is made.
        /// </summary>
        public PrinterLanguage PrinterControlLanguage => PrinterLanguage.ZPL;

        public Connection Connection { get; }

        public void SendCommand(string command)
        {
            if (!Connection.Connected)
            {
                throw new ConnectionException("The printer connection is not open");
            }
            Connection.Write(Encoding.UTF8.GetBytes(command ?? ""));
        }
    }
}

namespace Zebra.Sdk.Printer.Discovery
{
    public interface DiscoveryHandler
    {
        void DiscoveryError(string message);

        void DiscoveryFinished();

        void FoundPrinter(DiscoveredPrinter printer);
    }

    public class DiscoveredPrinter
    {
        public DiscoveredPrinter(string address, Dictionary<string, string> discoveryDataMap)
        {
            Address = address;
            DiscoveryDataMap = discoveryDataMap != null
                ? new Dictionary<string, string>(discoveryDataMap)
                : new Dictionary<string, string>();
        }

        public virtual string Address { get; protected set; }

        public virtual Dictionary<string, string> DiscoveryDataMap { get; protected set; }
    }
}
