using CommunityToolkit.Mvvm.ComponentModel;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty]
    private bool _isDetailPanelOpen;

    [ObservableProperty]
    private SteamGameService.GameInfo? _selectedGame;
}
