// A stand-in for the host framework's Soneta.Business.App: the running application.
namespace Soneta.Business.App
{
    public class BusApplication
    {
        public static BusApplication Instance { get; } = new BusApplication();

        // False on the desktop; the web host sets it.
        public bool Is365 { get; set; }
    }
}
