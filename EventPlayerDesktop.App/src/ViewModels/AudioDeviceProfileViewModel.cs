/*
 * A view model for one audio output device: its sample rate and buffer length in milliseconds,
 * with fixed lists of choices for each. The two selections are observable so that bindings see
 * later edits.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.Audio.Windows;

namespace EventPlayerDesktop.App.ViewModels;

public partial class AudioDeviceProfileViewModel : ObservableObject
{
	public ObservableCollection<int> SampleRates { get; } =
	[
		44100, 48000, 88200, 96000, 176400, 192000,
	];

	public ObservableCollection<int> BufferMilliseconds { get; } =
	[
		30, 50, 80, 100, 120, 150, 200, 300, 500,
	];

	/// <summary>
	/// The constructor sets the backing fields directly, so no change notifications fire here. The
	/// given values are not checked against the lists.
	/// </summary>
	public AudioDeviceProfileViewModel(AudioOutputChoice device, int sampleRate, int bufferMilliseconds)
	{
		Device = device;
		selectedSampleRate = sampleRate;
		selectedBufferMilliseconds = bufferMilliseconds;
	}

	public AudioOutputChoice Device { get; }

	public string DisplayName => Device.DisplayName;

	[ObservableProperty]
	private int selectedSampleRate;

	[ObservableProperty]
	private int selectedBufferMilliseconds;
}
