/*
 * Avalonia user control whose content comes entirely from its markup.
 */
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace EventPlayerDesktop.App.Views;

[SuppressMessage("Usage", "AVLN3001:Unnamed element in a named scope")]
public partial class TwoTrackPlayerGroup : UserControl {
  public TwoTrackPlayerGroup() {
    // Builds the markup-defined children; none exist before this call.
    InitializeComponent();
  }
}
