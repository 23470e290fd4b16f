/*
 * Exposes kick and ban actions that find a player by Id, the GUID set on verification, and send
 * the command with that player's session number over RCON through Arma3App.WriteLine; an unknown
 * Id does nothing.
 */
using ModuleShared;
using ModuleShared.Web;
using System.Linq;

namespace Arma3Module
{
    class WebMethods : WebMethodsBase
    {
        private readonly Arma3App app;
        public WebMethods(Arma3App app)
        {
            this.app = app;
        }

        [UserAction("Kick player")]
        [JSONMethod]
        public void KickUserById(string Id)
        {
            var user = app.Users.Where(u => u.Id == Id).FirstOrDefault();
            if (user != null)
            {
                app.WriteLine($"kick {user.SessionID}");
            }
        }

        [UserAction("Ban player")]
        [JSONMethod]
        public void BanUserById(string Id)
        {
            var user = app.Users.Where(u => u.Id == Id).FirstOrDefault();
            if (user != null)
            {
                app.WriteLine($"ban {user.SessionID}");
            }
        }
    }
}
