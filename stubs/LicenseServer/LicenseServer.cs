// Stand-in for the licence server: every key it is asked about is not valid.
using System.Text;

namespace StandIns
{
    /// <summary>
    /// Answers every activation request with "not valid", in the shape the game's licence
    /// activation reads, so the game ends in its own "not recognised" answer and unlocks nothing.
    /// </summary>
    public class LicenseServer
    {
        /// <summary>The activation answer: valid false, and nothing registered to anybody.</summary>
        private const string NotValid = "{\"valid\":false,\"email\":\"\",\"issued\":\"\",\"machines\":0}";

        private readonly LocalListener listener;

        public LicenseServer()
        {
            listener = new LocalListener((method, path, body) => new Reply
            {
                Status = 200,
                ContentType = "application/json; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(NotValid),
            });
        }

        /// <summary>The address that answers, for a host redirect.</summary>
        public string Address { get { return "http://127.0.0.1:" + listener.Port; } }

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            return listener.Start(port);
        }

        public void Stop()
        {
            listener.Stop();
        }
    }
}
