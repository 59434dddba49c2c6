/*
 * Host and optional port shared by stored and discovered server descriptions.
 */
namespace Core
{
    public interface IServerInfo
    {
        string ServerHost { get; set; }
        uint? ServerPort { get; set; }
    }
}
