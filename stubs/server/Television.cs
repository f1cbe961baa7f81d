static class Television {
    internal static void Map(WebApplication app, StandIn state) { }
}
