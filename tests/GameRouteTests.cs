/*
 * Tests GameRoute, which is built on the API endpoint ring with a token and the pin, and which
 * listens on a local port for the game. Advertise rewrites a logon so the game connects to that
 * port. The byte tests echo a 1 MiB stream through the route across an operator-forced drop, and
 * check that a refused token closes the local connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

public class GameRouteTests {
    static GameRoute Route(string token) { return new GameRoute(EndpointRoutes.ApiRing, 8445, token, EndpointSettings.Current.api_pin); }

    /// <summary>
    /// Loops because one Read may return fewer bytes than asked. A zero return means the peer
    /// closed before count bytes arrived.
    /// </summary>
    static byte[] Read(NetworkStream stream, int count) {
        byte[] data = new byte[count];
        for (int p = 0; p < count;) {
            int n = stream.Read(data, p, count - p);
            if (n == 0) throw new EndOfStreamException();
            p += n;
        }
        return data;
    }

    [Fact]
    public void AdvertiseRewritesTheLiveGameServerPassesOthersAndRefusesAnotherHost() {
        string logon = Program.Str(StandInClient.Register("route"), "logon");
        using (GameRoute route = Route("unused")) {
            Assert.Equal(logon.Replace("<host>203.0.113.5</host><port>9341</port>", "<host>127.0.0.1</host><port>" + route.Port + "</port>"), route.Advertise(logon));
            string failed = logon.Replace("success=\"true\"", "success=\"false\"");
            // A logon with success set to false comes back untouched.
            Assert.Equal(failed, route.Advertise(failed));
            // A different host or port makes Advertise throw instead of passing the logon on.
            Assert.Throws<InvalidDataException>(() => route.Advertise(logon.Replace("203.0.113.5", "198.51.100.7")));
            Assert.Throws<InvalidDataException>(() => route.Advertise(logon.Replace("9341", "9342")));
        }
    }

    [Fact]
    public void RouteEchoesTheGameBytesAcrossADroppedLink() {
        byte[] data = new byte[1024 * 1024]; new Random(6).NextBytes(data);
        using (GameRoute route = Route(Program.Str(StandInClient.Register("route"), "token")))
        using (TcpClient game = new TcpClient("127.0.0.1", route.Port)) {
            NetworkStream stream = game.GetStream(); stream.ReadTimeout = 20000;
            var writer = new System.Threading.Thread(() => stream.Write(data, 0, data.Length)); writer.Start();
            // Reading only part of the echo first makes the drop below happen while data is still
            // moving in both directions.
            byte[] echo = Read(stream, 300000);
            // The link drops with bytes on their way both ways; the route resumes without loss or repeat.
            Assert.NotEqual("0", Program.Str(Program.Object(StandInClient.Operator("drop-routes", new { })), "dropped"));
            Assert.Equal(data, echo.Concat(Read(stream, data.Length - echo.Length)));
            writer.Join();
            // Nothing is repeated after the last byte.
            stream.ReadTimeout = 1500;
            // With the shorter timeout, a further read must end in an IOException instead of
            // returning a byte.
            Assert.Throws<IOException>(() => stream.ReadByte());
        }
    }

    [Fact]
    public void RouteRefusedByTheServerClosesTheGameConnection() {
        using (GameRoute route = Route(new string('0', 64)))
        using (TcpClient game = new TcpClient("127.0.0.1", route.Port)) {
            game.GetStream().ReadTimeout = 10000;
            // ReadByte returning -1 shows the route closed the game side after the server refused
            // the token.
            Assert.Equal(-1, game.GetStream().ReadByte());
        }
    }
}
