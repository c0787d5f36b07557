using System.Windows.Forms;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The plug-in's joint to the host, which fills these properties when it starts the plug-in.
    /// </summary>
    public static class APEnvironment
    {
        public static IEngine Engine { get; set; }

        public static IObjectManager ObjectMgr { get; set; }

        public static IOnlineManager OnlineMgr { get; set; }

        public static IMessageService MessageService { get; set; }

        /// <summary>
        /// The IDE's main window, owner of the plug-in's dialogs.
        /// </summary>
        public static Form FrameForm { get; set; }
    }
}
