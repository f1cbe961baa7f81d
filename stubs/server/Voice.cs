static class Voice {
    internal static void Map(WebApplication app, StandIn state) { }
}
