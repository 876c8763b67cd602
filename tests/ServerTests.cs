/*
 * Tests the server end to end over loopback TCP. Static initialisation writes a 27-byte file whose
 * name needs XML escaping and a file in a subfolder, then picks a free port and starts the server
 * on a background thread. Each test then connects, expects an 11-byte greeting and reads fixed
 * 32-byte replies, some followed by a payload of the stated length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace XStream.Tests {
 public class ServerTests {
  static readonly string media_folder = Directory.CreateTempSubdirectory().FullName;
  static readonly string media_file = Path.Combine(media_folder, "a & <b>.bin");
  static readonly string other_file = Path.Combine(media_folder, "sub", "c.bin");
  /// <summary>
  /// This is initialised last, so Start runs after the paths above are set, because static
  /// initialisers execute in textual order.
  /// </summary>
  static readonly int port = Start();

  static int Start() {
   File.WriteAllBytes(media_file, Enumerable.Range(1, 27).Select(i => (byte)i).ToArray());
   Directory.CreateDirectory(Path.GetDirectoryName(other_file));
   File.WriteAllText(other_file, "hi");
   // Binding port 0 lets the system choose a free port, which is released and then handed to the
   // server.
   TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
   probe.Start();
   int free_port = ((IPEndPoint)probe.LocalEndpoint).Port;
   probe.Stop();
   // The thread is a background thread so that the endless accept loop does not keep the test
   // process alive.
   new Thread(() => Server.Main(new[] { media_folder, free_port.ToString() })) { IsBackground = true }.Start();
   return free_port;
  }

  static Socket Connect() {
   // Retries until the server thread is listening: 50 failed attempts 100 ms apart are swallowed,
   // and the 51st failure propagates.
   for (int attempt = 0; ; attempt++) {
    try {
     Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
     socket.Connect(IPAddress.Loopback, port);
     Assert.Equal("HELLO XBOX!", Encoding.ASCII.GetString(Read(socket, 11)));
     return socket;
    } catch (SocketException) when (attempt < 50) {
     Thread.Sleep(100);
    }
   }
  }

  static byte[] Read(Socket aSocket, int aCount) {
   byte[] data = new byte[aCount];
   for (int got = 0; got < aCount; ) {
    // Receive may return fewer bytes than asked, so this loops until aCount arrive; zero means the
    // peer closed the connection.
    int received = aSocket.Receive(data, got, aCount - got, SocketFlags.None);
    if (received == 0) throw new EndOfStreamException();
    got += received;
   }
   return data;
  }

  static string Ask(Socket aSocket, string aRequest) {
   aSocket.Send(Encoding.ASCII.GetBytes(aRequest));
   // Assumes each reply is exactly 32 ASCII bytes padded with trailing spaces, which are trimmed,
   // so "20 OK" is followed by 27 spaces.
   return Encoding.ASCII.GetString(Read(aSocket, 32)).TrimEnd(' ');
  }

  [Fact]
  public void TwoClientsAreGreetedAndServedAtOnce() {
   using Socket first = Connect(), second = Connect();
   Assert.Equal("0 OK", Ask(second, "CLSE\n"));
   Assert.Equal("0 OK", Ask(first, "CLSE\n"));
  }

  [Fact]
  public void CatalogueListsEveryFileWithItsLength() {
   using Socket socket = Connect();
   string[] answer = Ask(socket, "*CAT\n").Split(' ');
   Assert.Equal("OK", answer[1]);
   // The first token of the reply is the byte length of the XML payload that follows it.
   XDocument catalogue = XDocument.Parse(Encoding.ASCII.GetString(Read(socket, int.Parse(answer[0]))));
   // Value unescapes the & and < in the name, and the ordinal sort puts "a & <b>.bin" before
   // "sub", whatever order the listing used.
   Assert.Equal(new[] { media_file, other_file }, catalogue.Root.Elements().Select(file => file.Value).OrderBy(path => path, StringComparer.Ordinal));
  }

  [Fact]
  public void OpenReadAndCloseStreamTheFile() {
   using Socket socket = Connect();
   Assert.Equal("-1 UNABLE TO OPEN", Ask(socket, "OPEN, " + media_file + ".missing\n"));
   // The test assembly exists but lies outside the media folder, and opening it is expected to be
   // refused.
   Assert.Equal("-1 UNABLE TO OPEN", Ask(socket, "OPEN, " + typeof(ServerTests).Assembly.Location + "\n"));
   Assert.Equal("0 OK", Ask(socket, "OPEN, " + media_file + "\n"));
   Assert.Equal("20 OK", Ask(socket, "READ,20\n"));
   byte[] data = Read(socket, 20);
   // Of the 27 bytes, 20 came first, so 7 remain; the next read then returns 0 at end of file.
   Assert.Equal("7 OK", Ask(socket, "READ,20\n"));
   Assert.Equal(File.ReadAllBytes(media_file), data.Concat(Read(socket, 7)));
   Assert.Equal("0 OK", Ask(socket, "READ,20\n"));
   Assert.Equal("-1 BAD REQUEST", Ask(socket, "READ,x\n"));
   Assert.Equal("0 OK", Ask(socket, "CLSE\n"));
   Assert.Equal("-1 READ FAILED", Ask(socket, "READ,1\n"));
  }

  [Fact]
  public void DebugIsNotAnsweredAndAnUnknownCommandClosesTheConnection() {
   using Socket socket = Connect();
   // DBUG is sent without a newline and gets no reply; the pause lets the server consume it before
   // CLSE.
   socket.Send(Encoding.ASCII.GetBytes("DBUG"));
   Thread.Sleep(200);
   Assert.Equal("0 OK", Ask(socket, "CLSE\n"));
   Assert.Equal("-1 BAD REQUEST", Ask(socket, "WHAT\n"));
   // Receive returning 0 shows that the server closed the socket after the unknown command.
   Assert.Equal(0, socket.Receive(new byte[1]));
  }
 }
}
