using System;

namespace CydaNex
{
    /// <summary>
    /// Methods other than HasTriggerSubscriber block until their write finishes; a null clientId
    /// uses the default client.
    /// </summary>
    public interface ITriggerHandler
    {
        // Check if the trigger collection has a subscriber and return true if it has

        void HasTriggerSubscriber(string subscriberId1, string subscriberId2, string clientId = null, Action<bool> callback = null);
        void PushTrigger(string subscriberId1, string subscriberId2, string triggerValue, string profileId, string clientId = null);
        void Subscribe(string subscriberId1, string subscriberId2, string clientId = null);
        void Unsubscribe(string subscriberId1, string subscriberId2, string clientId = null);
    }
}
