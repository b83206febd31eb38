// Stand-in for 7 Days to Die: the server's side of its connected clients: a client joins with its player, and what it sends reaches the server with the client as the package's sender.
public partial class ConnectionManager
{
    // A client joins the server playing the given entity.
    public ClientInfo AddClient(int _entityId, string _playerName)
    {
        var client = new ClientInfo { entityId = _entityId, playerName = _playerName, InternalId = new Platform.UserIdentifierLocal(_playerName) };
        Clients.List.Add(client);
        return client;
    }

    public void DisconnectClient(ClientInfo _client)
    {
        Clients.List.Remove(_client);
    }

    // A package that a client sent: read from the wire with the client as its sender, then processed on the server.
    public void ProcessPackageFromClient(ClientInfo _client, NetPackage _package)
    {
        NetPackage received = NetPackageTransport.RoundTrip(_package, _client);
        received.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
    }
}
