/*
 * Checks how Api.Request reports server answers for a registered account, and that it enforces the
 * certificate pin. The last boolean argument chooses the error form. False turns an error reply
 * into an InvalidOperationException that carries the server's message. True lets the raw
 * WebException through with its HTTP status.
 */
using System;
using System.Net;
using Xunit;

public class ApiTests {
    [Fact]
    public void RegisterThenLoginReturnsTokenAndServerErrorsBecomeMessages() {
        var user = StandInClient.Register();
        string name = Program.Str(user, "username");
        // The token in the reply must be exactly 64 lowercase hexadecimal characters.
        var login = Program.Object(Api.Request("/launcher/api/login", "POST", Program.Json.Serialize(new { username = name, password = "password-" + name }), null, null, false).GetAwaiter().GetResult());
        Assert.Matches("^[a-f0-9]{64}$", Program.Str(login, "token"));
        var wrong = Assert.Throws<InvalidOperationException>(() => Api.Request("/launcher/api/login", "POST", Program.Json.Serialize(new { username = name, password = "wrong-password" }), null, null, false).GetAwaiter().GetResult());
        Assert.Equal("账号或密码错误", wrong.Message);
        var raw = Assert.Throws<WebException>(() => Api.Request("/launcher/api/login", "POST", Program.Json.Serialize(new { username = name, password = "wrong-password" }), null, null, true).GetAwaiter().GetResult());
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)raw.Response).StatusCode);
    }

    [Fact]
    public void RequestsFailWithAnotherPin() {
        string pin = EndpointSettings.Current.api_pin;
        try {
            EndpointSettings.Current.api_pin = new string('0', 64);
            // A new connection, so the certificate is checked again.
            ServicePointManager.FindServicePoint(new Uri("https://" + EndpointSettings.Current.hosts[0] + ":8445/")).CloseConnectionGroup("");
            // With the pin not matching, no HTTP reply exists, so the WebException carries no
            // Response.
            var e = Assert.Throws<WebException>(() => Api.Request("/launcher/api/login", "POST", "{}", null, null, false).GetAwaiter().GetResult());
            Assert.Null(e.Response);
        } finally { EndpointSettings.Current.api_pin = pin; }
        // With the pin restored, the same empty body reaches the server again and gets a server
        // message, so the failure above came from the pin alone.
        Assert.Throws<InvalidOperationException>(() => Api.Request("/launcher/api/login", "POST", "{}", null, null, false).GetAwaiter().GetResult());
    }
}
