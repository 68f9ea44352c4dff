/*
 * Uses the Core Audio COM interfaces to walk the endpoints of one direction and activate each
 * endpoint's volume control to clear its mute. When conservativeUnmute is false, it also raises
 * the master volume to full scale. A failure on one device is logged and skipped, so the later
 * devices are still processed.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Setting up and helper methods for audio device handling
/// </summary>
public class AudioSetupHelper
{
    /// <summary>
    /// Unmute all sounddevices
    /// </summary>
    /// <param name="isSpeaker">is it an audio output device</param>
    public static void UnmuteAllDevices(bool isSpeaker, bool conservativeUnmute = false)
    {
        NetDataLib.Log.Info("Unmute all devices, isSpeaker: "+isSpeaker);
        var enumerator = new MMDeviceEnumeratorComObject() as IMMDeviceEnumerator;
        NetDataLib.Log.Info("Getting collection");
        IMMDeviceCollection collection = null;
        if (enumerator == null)
        {
            NetDataLib.Log.Info("Enumerator is null");
            return;
        }
        // isSpeaker selects data flow 0 (render) or 1 (capture), and 15 sets all four device-state
        // bits, so disabled and unplugged endpoints are listed too. A failing HRESULT here throws
        // out of the method, because this call is outside the per-device try.
        Marshal.ThrowExceptionForHR(enumerator.EnumAudioEndpoints(isSpeaker ? 0 : 1, 15, out collection));
        if (collection != null)
        {
            uint count = 0;
            collection.GetCount(out count);
            NetDataLib.Log.Info("Found " + count + " devices");
            for (UInt32 i = 0; i < count; i++)
            {
                try
                {
                    IMMDevice device = null;
                    collection.Item(i, out device);
                    if (device != null)
                    {
                        string id = null;
                        device.GetId(out id);
                        NetDataLib.Log.Info("Device id " + id);
                        IAudioEndpointVolume epv = null;
                        var epvid = typeof(IAudioEndpointVolume).GUID;
                        // This call is inside the try, so a device whose volume interface can't be
                        // activated only logs an error, and the loop moves on to the next index.
                        Marshal.ThrowExceptionForHR(device.Activate(ref epvid, 23, 0, out epv));
                        if (epv != null)
                        {
                            bool isMuted = false;
                            epv.GetMute(out isMuted);
                            NetDataLib.Log.Info("Is device muted?: " + isMuted);
                            // Conservative mode touches the mute flag only when it is set.
                            // Otherwise every device is unmuted, whatever its current state.
                            if (!conservativeUnmute || isMuted)
                            {
                                NetDataLib.Log.Info("Unmute " + id);
                                epv.SetMute(false, Guid.Empty);
                            }
                            if (!conservativeUnmute)
                            {
                                // The scalar runs from 0.0 to 1.0, so 1 means full volume.
                                // Guid.Empty passes no event context.
                                epv.SetMasterVolumeLevelScalar(1, Guid.Empty);
                            }
                        }
                        else
                        {
                            NetDataLib.Log.Info("epv is null");
                        }
                    }
                    else
                    {
                        NetDataLib.Log.Info("device is null");
                    }
                }
                catch (Exception)
                {
                    NetDataLib.Log.Info("Error while unmuting device ");
                }
            }
        }
    }
}
