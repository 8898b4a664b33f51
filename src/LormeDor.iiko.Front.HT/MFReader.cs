/*
 * Opens a serial port on construction and passes each text line it receives to a caller-supplied
 * callback; port events drive all reading, and open or read failures are only logged, never thrown
 * to the caller.
 */
using Resto.Front.Api;
using System;
using System.IO.Ports;

namespace LormeDor.iiko.Front.HT
{
    public delegate void KeyFoundHandler(string card);

    /// <summary>
    /// Считыватель карт на входе: каждая строка с последовательного порта передаётся обработчику
    /// </summary>
    public class MFReader
    {
        private readonly SerialPort _port;
        private readonly KeyFoundHandler _handler;

        public MFReader(string portName, KeyFoundHandler handler)
        {
            _handler = handler;
            try
            {
                _port = new SerialPort(portName);
                // Subscribing before Open means bytes that arrive right after opening still raise
                // the event.
                _port.DataReceived += OnDataReceived;
                _port.Open();
                PluginContext.Log.Info($"MFReader listens on {portName}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"MFReader cannot open port {portName}, cards are not read:\n{e}");
            }
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The event runs on a port thread; looping drains every buffered line in one
                // event, and ReadLine waits for a complete line ending.
                while (_port.BytesToRead > 0)
                {
                    _handler?.Invoke(_port.ReadLine());
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"MFReader read error:\n{ex}");
            }
        }
    }
}
