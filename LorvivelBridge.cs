/*
 * Exposes login, launch and logout to COM callers through an auto-dual interface, forwarding each
 * call with its arguments to the LoaderForm held in Form.
 */
using System.Runtime.InteropServices;

namespace RalvaTor
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class LorvivelBridge
    {
        /// <summary>
        /// Assign before any method runs, since each method calls through it without a null check.
        /// </summary>
        public LoaderForm Form { get; set; }

        public void Login(string user, string pass)
        {
            Form.HandleLogin(user, pass);
        }

        public void Launch()
        {
            Form.HandleLaunch();
        }

        public void Logout()
        {
            Form.HandleLogout();
        }
    }
}
