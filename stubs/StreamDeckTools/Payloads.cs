// Stand-in for the StreamDeck-Tools library (NuGet does not serve it): the key base class, the
// payloads and the events that the plugin's actions use, with only the members they call.
using System;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    /// <summary>Marks an action class with the action UUID of the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginActionId : Attribute
    {
        public PluginActionId(string actionId) { ActionId = actionId; }

        public string ActionId { get; }
    }

    /// <summary>One key on the Stream Deck; SDWrapper makes one instance per key context.</summary>
    public abstract class KeypadBase : IDisposable
    {
        protected KeypadBase(SDConnection connection, InitialPayload payload)
        {
            Connection = connection;
        }

        public SDConnection Connection { get; }

        public abstract void KeyPressed(KeyPayload payload);
        public abstract void KeyReleased(KeyPayload payload);
        public abstract void OnTick();
        public abstract void ReceivedSettings(ReceivedSettingsPayload payload);
        public abstract void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload);
        public abstract void Dispose();
    }

    public class InitialPayload
    {
        public JObject Settings { get; set; }
    }

    public class KeyPayload
    {
        public bool IsInMultiAction { get; set; }
    }

    public class ReceivedSettingsPayload
    {
        public JObject Settings { get; set; }
    }

    public class ReceivedGlobalSettingsPayload
    {
    }
}

namespace BarRaider.SdTools.Events
{
    public class SendToPlugin
    {
        public JObject Payload { get; set; }
    }

    public class PropertyInspectorDidAppear
    {
    }

    public class TitleParametersDidChange
    {
        public Wrappers.TitleParametersPayload Payload { get; set; }
    }
}

namespace BarRaider.SdTools.Wrappers
{
    public class SDEventReceivedEventArgs<T> : EventArgs
    {
        public SDEventReceivedEventArgs(T evt) { Event = evt; }

        public T Event { get; }
    }

    public class TitleParametersPayload
    {
        public string Title { get; set; }
    }
}
