using System;

namespace Minecraft_Cacher
{
    public class DidBeginCachingArgs : EventArgs
    {
    }

    public class DidReportProgressArgs : EventArgs
    {
        public string message;
    }

    public class DidFinishCachingArgs : EventArgs
    {
    }
}
