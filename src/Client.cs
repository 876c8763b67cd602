/*
 * Serves one connected socket client by sending a fixed greeting and then looping over ASCII
 * requests whose first four characters choose a command. The commands open a file under the
 * catalogue folder, send the catalogue XML, read chunks from the open file, or close it. Each
 * reply is a status line padded to 32 bytes; the catalogue and read commands follow it with raw
 * payload bytes. The open file stream is shared across requests and is closed when the loop ends.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace XStream {
 public class Client {
  public const int BUFFER_SIZE = 2048;
  public int client_data_length;
  public byte[] client_buffer;
  public Socket client_socket;

  private TraceSwitch trace_switch;

  private Catalogue media_catalogue;
  private FileStream media_filestream = null;

  private char[] separators = new char[] { ',', '\n' };

  public Client(Socket aClientSocket, Catalogue aCatalogue) {
   media_catalogue = aCatalogue;
   client_socket = aClientSocket;
   client_buffer = new byte[BUFFER_SIZE];
   client_data_length = 0;
            trace_switch = new TraceSwitch("XStreamClient", "Client");
  }

  public void Run() {
   Trace.WriteLineIf(trace_switch.TraceInfo, String.Format("Client {0} connected.", client_socket.RemoteEndPoint));

            string greeting = String.Format("HELLO XBOX!");
            byte[] bytes = Encoding.ASCII.GetBytes(greeting);
            client_socket.Send(bytes, 0, bytes.Length, SocketFlags.None);

   Trace.WriteLineIf(trace_switch.TraceVerbose, String.Format("Greeting sent."));

   while (client_socket.Connected) {
    try {
     // When the peer closes, Receive returns 0, and the empty request then throws at Substring(0,
     // 4); the catch ends the loop.
     client_data_length = client_socket.Receive(client_buffer);
     
     string client_request = Encoding.ASCII.GetString(client_buffer, 0, client_data_length);
     if (!ProcessRequest(client_request)) {
      break;
     }

    } catch (Exception e) {
     Trace.WriteLineIf(trace_switch.TraceError, String.Format("An network exception occured: {0}", e));
     break;
    }
   }

   if (media_filestream != null) media_filestream.Close();
   client_socket.Close();

   Trace.WriteLineIf(trace_switch.TraceInfo, String.Format("Client connection closed."));
  }

  private bool ProcessRequest(string aClientRequest) {
   Trace.WriteLineIf(trace_switch.TraceVerbose, String.Format("{0}", aClientRequest));

   string command = aClientRequest.Substring(0, 4);
   // Splitting on commas and newlines turns "READ,4096\n" into parameters[1] = "4096".
   string[] parameters = aClientRequest.Split(separators);

   string response = "-1 BAD REQUEST";
   byte[] read = null;
   bool disconnect = false;

   switch (command) {
    case "OPEN":   
     try {
      if (media_filestream != null) media_filestream.Close();

      // The first character of the name is dropped, so " a.avi" becomes "a.avi", then resolved to
      // a full path.
      string filename = Path.GetFullPath(parameters[1].Substring(1, parameters[1].Length-1));
      // Any resolved path not starting with the catalogue folder is refused and reported as UNABLE
      // TO OPEN.
      if (!filename.StartsWith(media_catalogue.Folder, StringComparison.Ordinal)) throw new UnauthorizedAccessException(filename);
      media_filestream = File.OpenRead(filename);
      
      response = "0 OK";

     } catch {
      response = "-1 UNABLE TO OPEN";
     }

     break;
    case "*CAT":
     response = String.Format("{0} OK", media_catalogue.Xml.Length);
     read = Encoding.ASCII.GetBytes(media_catalogue.Xml);
     break;
    case "READ":     
     int amount = 0;
     
     try {
      amount = Convert.ToInt32(parameters[1], 10);
     } catch (Exception e) {
      Trace.WriteLineIf(trace_switch.TraceError, String.Format("Exception: {0}", e));
      // A bad count leaves the reply as BAD REQUEST.
      break;
     }

     byte[] data = new byte[amount];
     int amount_read = 0;

     try {
      amount_read = media_filestream.Read(data, 0, amount);
      response = String.Format("{0} OK", amount_read);
     } catch {
      response = "-1 READ FAILED";
     }

     // At end of file Read returns 0, so only "0 OK" is sent; on failure only READ FAILED is sent.
     if (amount_read <= 0) break;

     read = data[..amount_read];
     break;
    case "CLSE":
     if (media_filestream != null) media_filestream.Close();
     media_filestream = null;

     response = "0 OK";
     break;
    case "DBUG":
     // A null response sends nothing back.
     response = null;
     break;
    default:
     // An unknown command still gets BAD REQUEST before the connection ends.
     disconnect = true;
     break;
   }   
   
   if (response != null) {
    // With a fixed 32-byte status, the client can read the header before any payload, e.g. "4096
    // OK" plus 25 spaces.
    response = response.PadRight(32, ' ');
    byte[] response_bytes = Encoding.ASCII.GetBytes(response);
    client_socket.Send(response_bytes, 0, response_bytes.Length, SocketFlags.None);
   }

   if (read != null) client_socket.Send(read, 0, read.Length, SocketFlags.None);

   Trace.WriteLineIf(trace_switch.TraceVerbose, String.Format("{0}", response));

   return !disconnect;
  }
 }
}
