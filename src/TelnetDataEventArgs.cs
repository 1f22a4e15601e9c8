/*
 * Event payload that carries received bytes together with their text form, timestamped when it is
 * built.
 */
using System;

namespace UsbLoaderTelenet
{
    public class TelnetDataEventArgs : EventArgs
    {
        public byte[] Data { get; }
        public string Text { get; }
        public DateTime ReceivedAt { get; }

        public TelnetDataEventArgs(byte[] data, string text)
        {
            Data = data;
            Text = text;
            // The timestamp is local clock time taken at construction.
            ReceivedAt = DateTime.Now;
        }
    }
}
