namespace Evritra.Udc.ClientBroker.Dotnet
{
    /// <summary>
    /// The broker's plug-in contract: the broker calls Init once, OnNotification for each
    /// notification it routes to the plug-in, and Stop before unloading it.
    /// </summary>
    public interface IPluginV1
    {
        void Init();

        string OnNotification(string command, string data);

        void Stop();
    }

    /// <summary>
    /// The broker's reply envelope, as JSON
    /// </summary>
    public class Result
    {
        public bool isSuccess { get; set; }

        public CppCliMessage cppCliMessage { get; set; }
    }

    public class CppCliMessage
    {
        public Response response { get; set; }
    }

    public class Response
    {
        public string data { get; set; }
    }
}
