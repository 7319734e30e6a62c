using BarRaider.SdTools;

namespace CommandSender
{
    internal static class Program
    {
        /// <summary>
        /// Started by the Stream Deck application with -port, -pluginUUID, -registerEvent and -info.
        /// SDWrapper finds every [PluginActionId] class itself.
        /// </summary>
        private static void Main(string[] args)
        {
            SDWrapper.Run(args);
        }
    }
}
