static class Jobs {
    internal static void Map(WebApplication app, StandIn state) { }
}
