// Stand-in for Unity Gaming Services' Vivox voice chat: only the members the game calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Vivox
{
    public enum ChatCapability { AudioOnly }

    public class VivoxConfigurationOptions
    {
    }

    public class ChannelOptions
    {
    }

    public class LoginOptions
    {
        public string DisplayName;
    }

    public class VivoxInputDevice
    {
        public string DeviceName { get; internal set; }
        public string DeviceID { get; internal set; }
    }

    public class VivoxParticipant
    {
        public string DisplayName { get; internal set; }
        public bool IsSelf { get; internal set; }
        public bool SpeechDetected { get; internal set; }
        /// <summary>Whether this participant's voice is muted for the local listener; nothing here plays it.</summary>
        internal bool MutedLocally { get; private set; }

        public void MutePlayerLocally() => MutedLocally = true;
        public void UnmutePlayerLocally() => MutedLocally = false;
    }

    public static class VivoxInitializationOptionsExtensions
    {
        /// <summary>Takes the Vivox server and credentials and keeps none of them; returns the options unchanged.</summary>
        public static InitializationOptions SetVivoxCredentials(this InitializationOptions options, string server, string domain, string issuer, string key)
            => options;
    }

    public interface IVivoxService
    {
        bool IsInputDeviceMuted { get; }
        IReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        ReadOnlyCollection<VivoxInputDevice> AvailableInputDevices { get; }
        Task InitializeAsync(VivoxConfigurationOptions options = null);
        Task LoginAsync(LoginOptions options = null);
        Task LogoutAsync();
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability, ChannelOptions channelOptions = null);
        Task LeaveAllChannelsAsync();
        Task SetActiveInputDeviceAsync(VivoxInputDevice device);
        void SetOutputDeviceVolume(int value);
        void MuteInputDevice();
        void UnmuteInputDevice();
    }

    /// <summary>
    /// Voice chat in this process only: login succeeds, and a joined channel holds the local
    /// participant alone, who is never heard speaking. The only input device is the system default.
    /// </summary>
    public static class VivoxService
    {
        public static IVivoxService Instance { get; } = new LocalVivox();

        class LocalVivox : IVivoxService
        {
            readonly Dictionary<string, ReadOnlyCollection<VivoxParticipant>> channels = new Dictionary<string, ReadOnlyCollection<VivoxParticipant>>();
            string displayName;
            bool initialized;

            public bool IsInputDeviceMuted { get; private set; }
            public IReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels => channels;
            public ReadOnlyCollection<VivoxInputDevice> AvailableInputDevices { get; } = new ReadOnlyCollection<VivoxInputDevice>(new[]
            {
                new VivoxInputDevice { DeviceID = "Default System Device", DeviceName = "Default System Device" },
            });

            public Task InitializeAsync(VivoxConfigurationOptions options = null)
            {
                initialized = true;
                return Task.CompletedTask;
            }

            public Task LoginAsync(LoginOptions options = null)
            {
                if (!initialized) return Task.FromException(new InvalidOperationException("Vivox is not initialized."));
                displayName = options?.DisplayName ?? "";
                return Task.CompletedTask;
            }

            public Task LogoutAsync()
            {
                channels.Clear();
                displayName = null;
                return Task.CompletedTask;
            }

            public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability, ChannelOptions channelOptions = null)
            {
                if (displayName == null) return Task.FromException(new InvalidOperationException("Not logged in to Vivox."));
                var self = new VivoxParticipant { DisplayName = displayName, IsSelf = true };
                channels[channelName] = new ReadOnlyCollection<VivoxParticipant>(new[] { self });
                return Task.CompletedTask;
            }

            public Task LeaveAllChannelsAsync()
            {
                channels.Clear();
                return Task.CompletedTask;
            }

            /// <summary>
            /// The device is ignored, whereas Vivox switches the active capture device.
            /// </summary>
            public Task SetActiveInputDeviceAsync(VivoxInputDevice device) => Task.CompletedTask;
            /// <summary>
            /// The volume is ignored, whereas Vivox applies it to the output device.
            /// </summary>
            public void SetOutputDeviceVolume(int value) { }
            public void MuteInputDevice() => IsInputDeviceMuted = true;
            public void UnmuteInputDevice() => IsInputDeviceMuted = false;
        }
    }
}
