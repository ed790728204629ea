/*
 * Sends raw bytes to a network printer at the given IP address and port, reporting success as true
 * and any exception as false.
 */
using FrontLightning.Common.NetworkPrinting;
using System;

namespace FrontLightning.Common.RawPrinterHelper
{
    public class RawPrinter
    {
        public static bool Send(string ip, int port, byte[] rawData)
        {
            try
            {
                var request = new PrinterWcfClienModel(ip, port);
                request.Print(rawData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
