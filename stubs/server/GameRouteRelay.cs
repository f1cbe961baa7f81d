static class GameRouteRelay {
    internal static void Map(WebApplication app, StandIn state) { }
}
