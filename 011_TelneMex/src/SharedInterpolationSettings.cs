/*
 * Shares three timing settings across the network: the send interval, its multiplier and the
 * interpolation timeline offset. Each Set method writes the static setting locally, then passes
 * the value to its network property through SetIfChanged. Each property's callback writes values
 * back into the same static.
 */
using UnityEngine;

namespace TelneMex
{
    public class SharedInterpolationSettings : NetworkObject
    {
        NetworkProperty<float> timelineOffset;
        NetworkProperty<float> sendInterval;
        NetworkProperty<int> sendIntervalMultiplier;
        public void SetTimelineOffset(float offset)
        {
            // The static is updated before SetIfChanged, whatever that call returns.
            InterpolatedNetworkTransform.Settings.timelineOffset = offset;
            timelineOffset.SetIfChanged(offset);
        }
        public void SetInterval(float interval)
        {
            NetworkConnectionBase.sendInterval = interval;
            sendInterval.SetIfChanged(interval);
        }
        public void SetIntervalMultiplier(int intervalMultiplier)
        {
            NetworkConnectionBase.sendIntervalMultiplier = intervalMultiplier;
            sendIntervalMultiplier.SetIfChanged(intervalMultiplier);
        }
        protected override void Awake()
        {
            // Each property starts from the current static value, so the first shared value
            // matches the local setting.
            sendInterval = new NetworkProperty<float>((v) => NetworkConnectionBase.sendInterval = v, NetworkConnectionBase.sendInterval);
            AddProperty("sendInterval", sendInterval);
            sendIntervalMultiplier = new NetworkProperty<int>((v) => NetworkConnectionBase.sendIntervalMultiplier = v, NetworkConnectionBase.sendIntervalMultiplier);
            AddProperty("sendIntervalMultiplier", sendIntervalMultiplier);
            timelineOffset = new NetworkProperty<float>((v) => InterpolatedNetworkTransform.Settings.timelineOffset = v, InterpolatedNetworkTransform.Settings.timelineOffset);
            AddProperty("timelineOffset", timelineOffset);
            base.Awake();
        }
    }

}
