/*
 * A view model for one named output route slot. It holds the chosen device and, for ASIO devices
 * only, a left and right output channel. Changing the device rebuilds the channel list and keeps
 * the earlier channel numbers where the new device has them. It then raises the selector
 * visibility flags and invokes the DeviceChanged callback. Theme brushes for the input fields are
 * kept here too, so that they can follow a light or dark page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Audio.Windows;

namespace EventPlayerDesktop.App.ViewModels;

public sealed record AudioChannel(int Index, string Label)
{
	public override string ToString() => Label;
}

public partial class AudioRouteViewModel : ObservableObject
{
	public AudioRouteViewModel(string slot, IReadOnlyList<AudioOutputChoice> devices, AudioOutputChoice? selected, int leftChannel, int rightChannel)
	{
		Slot = slot;
		Devices = new ObservableCollection<AudioOutputChoice>(devices);
		// When no device is passed, this takes the first device in the list, or null if the list
		// is empty.
		selectedDevice = selected ?? Devices.FirstOrDefault();
		// Setting the field rather than the property skips OnSelectedDeviceChanged, so
		// DeviceChanged is not invoked during construction.
		RebuildChannels(leftChannel, rightChannel);
	}

	public string Slot { get; }

	public string SlotLabel => LocalizationService.Instance[SlotKey];

	/// <summary>Locale key for this slot (e.g. <c>Slot = "T1"</c> -> <c>route_slot_t1</c>).</summary>
	private string SlotKey =>
		Slot.ToUpperInvariant() switch
		{
			"T1" => "route_slot_t1",
			"T2" => "route_slot_t2",
			"T3" => "route_slot_t3",
			"T4" => "route_slot_t4",
			"PADS" => "route_slot_pads",
			"PREVIEW" => "route_slot_preview",
			_ => "route_slot_t1",
		};

	/// <summary>
	/// Call this after the language changes, so that bindings read the localized label again.
	/// </summary>
	public void RefreshLabel() => OnPropertyChanged(nameof(SlotLabel));

	public ObservableCollection<AudioOutputChoice> Devices { get; }

	/// <summary>
	/// This is invoked after every device change, once the channels have been rebuilt.
	/// </summary>
	public Action? DeviceChanged { get; set; }

	public void ApplyTheme(bool dark, IBrush? pageBackground = null)
	{
		// In dark mode a supplied page background is used as the field fill.
		FieldBrush = dark ? (pageBackground ?? new SolidColorBrush(Color.Parse("#121318"))) : new SolidColorBrush(Color.Parse("#F9F9FF"));
		FieldForeground = new SolidColorBrush(Color.Parse(dark ? "#F0F0F0" : "#1A1B20"));
		FieldGlyphBrush = new SolidColorBrush(Color.Parse(dark ? "#C0C0C0" : "#5A5A5A"));
	}

	/// <summary>
	/// Falls back to channels 1 and 2 while nothing is selected.
	/// </summary>
	public int LeftChannel => SelectedLeftChannel?.Index ?? 1;

	public int RightChannel => SelectedRightChannel?.Index ?? 2;

	public bool ShowChannelSelectors => IsAsioDevice;

	public bool ShowDeviceSelector => !IsAsioDevice;

	private bool IsAsioDevice =>
		string.Equals(SelectedDevice?.Backend, "ASIO", StringComparison.OrdinalIgnoreCase);

	private void RebuildChannels(int preferredLeft, int preferredRight)
	{
		var device = SelectedDevice;
		var count = device?.OutputChannels ?? 0;
		// A missing device, or one that reports no channels, still gets two numbered channels.
		if (count <= 0)
		{
			count = 2;
		}

		var names = device?.OutputChannelNames;
		var channels = new List<AudioChannel>(count);
		for (var i = 1; i <= count; i++)
		{
			// A channel uses its name only when that name exists and is not blank. Otherwise it
			// uses its number. For example, four channels with two names are labeled with those
			// two names, then "3" and "4".
			var label = names != null && names.Count > 0 && i <= names.Count && !string.IsNullOrWhiteSpace(names[i - 1])
				? names[i - 1]
				: i.ToString();
			channels.Add(new AudioChannel(i, label));
		}

		Channels.Clear();
		foreach (var channel in channels)
		{
			Channels.Add(channel);
		}

		// Unknown channel numbers fall back. With preferences 5 and 6 on a two-channel device, the
		// left channel becomes 1, and the right channel becomes the first one that differs from
		// the left, which is 2. A one-channel device puts both sides on channel 1.
		SelectedLeftChannel = channels.FirstOrDefault(c => c.Index == preferredLeft) ?? channels[0];
		SelectedRightChannel = channels.FirstOrDefault(c => c.Index == preferredRight)
			?? channels.FirstOrDefault(c => c.Index != (SelectedLeftChannel?.Index))
			?? channels[0];
	}

	[ObservableProperty]
	private AudioOutputChoice? selectedDevice;

	[ObservableProperty]
	private AudioChannel? selectedLeftChannel;

	[ObservableProperty]
	private AudioChannel? selectedRightChannel;

	public ObservableCollection<AudioChannel> Channels { get; } = new();

	partial void OnSelectedDeviceChanged(AudioOutputChoice? value)
	{
		// LeftChannel and RightChannel are read before the rebuild, so the old selections carry
		// over to the new device.
		RebuildChannels(LeftChannel, RightChannel);
		OnPropertyChanged(nameof(ShowChannelSelectors));
		OnPropertyChanged(nameof(ShowDeviceSelector));
		DeviceChanged?.Invoke();
	}

	/// <summary>
	/// This raises a change for the derived LeftChannel number, which has no notification of its
	/// own.
	/// </summary>
	partial void OnSelectedLeftChannelChanged(AudioChannel? value)
	{
		OnPropertyChanged(nameof(LeftChannel));
	}

	partial void OnSelectedRightChannelChanged(AudioChannel? value)
	{
		OnPropertyChanged(nameof(RightChannel));
	}

	/// <summary>
	/// These defaults match the light-theme values set in ApplyTheme.
	/// </summary>
	[ObservableProperty]
	private IBrush fieldBrush = new SolidColorBrush(Color.Parse("#F9F9FF"));

	[ObservableProperty]
	private IBrush fieldForeground = new SolidColorBrush(Color.Parse("#1A1B20"));

	[ObservableProperty]
	private IBrush fieldGlyphBrush = new SolidColorBrush(Color.Parse("#5A5A5A"));
}
