/*
 * Three desk layouts; FourTrack, value 0, is the default.
 */
namespace EventPlayerDesktop.App.ViewModels;

public enum DeskMode { FourTrack, TwoTrack, TwoTrackTwoPads }
