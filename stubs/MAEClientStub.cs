// Stand-in for the client of the MAE server, which commands other machines: each command is answered on onCommand from another thread.
using System.Threading;

namespace vs.com.dalbero.gdsbg.easbu.dci.post.net
{
    public delegate object CommandHandler(int CmdCode, params object[] aoArg);

    public class MAEClientStub
    {
        public event CommandHandler onCommand;
        private string m_sName;

        public MAEClientStub(string sName, string sUser, string sPassword) { m_sName = sName; }

        public bool start(string sCredential) { return true; }

        public void stop() { }

        public void command(int CmdCode, string sCommand, string sURL)
        {
            ThreadPool.QueueUserWorkItem(_ =>
                onCommand?.Invoke(CmdCode, string.Format("{0}: {1} {2}", m_sName, sCommand, sURL)));
        }
    }
}
