/// <summary>
/// A connection with the location of its remote end.
/// </summary>
public class ConLocPair<TConnection, TLocation>
{
    public ConLocPair(TConnection connection, TLocation location)
    {
        Connection = connection;
        Location = location;
    }

    public TConnection Connection { get; private set; }

    public TLocation Location { get; private set; }
}
