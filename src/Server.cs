/*
 * Catalogues the folder in argument 0 once, then listens on all interfaces at the decimal port in
 * argument 1.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace XStream {
 public class Server {
  public static void Main(string[] aArguments) {
   TraceConfiguration.Register();

   Catalogue catalogue = new Catalogue(aArguments[0]);
   TcpListener listener = new TcpListener(IPAddress.Any, Convert.ToInt32(aArguments[1], 10));
   listener.Start();

   while (true) {
    // Each accepted socket is served on its own thread, and all of them share the one catalogue.
    Client client = new Client(listener.AcceptSocket(), catalogue);
    new Thread(client.Run).Start();
   }
  }
 }
}
