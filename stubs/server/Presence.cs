static class Presence {
    internal static void Map(WebApplication app, StandIn state) { }
}
