using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyroTro.Native.Models;
using SyroTro.Native.Services;

namespace SyroTro.Native;

public partial class MainWindow
{
    private RoomInvite? _pendingRoomInvite;

    /// <summary>
    /// Favourites come first; OrderBy is stable, so both groups keep the server's order.
    /// </summary>
    private IEnumerable<RoomInfo> FilteredRooms()
    {
        var query = RoomSearchInput.Text.Trim();
        return _rooms
            .Where(room => query.Length == 0 || room.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(room => !IsFavoriteRoom(room));
    }

    private bool IsFavoriteRoom(RoomInfo room) => _preferences.FavoriteRooms.Contains(RoomKey(room.Id));

    private ContextMenu CreateRoomMenu(RoomInfo room)
    {
        var menu = new ContextMenu();
        var favorite = IsFavoriteRoom(room);
        var favoriteItem = new MenuItem { Header = favorite ? "Убрать из избранного" : "В избранное" };
        favoriteItem.Click += (_, _) =>
        {
            var key = RoomKey(room.Id);
            _preferences = _preferences with
            {
                FavoriteRooms = favorite
                    ? _preferences.FavoriteRooms.Where(item => item != key).ToArray()
                    : [.. _preferences.FavoriteRooms, key]
            };
            SavePreferencesQuietly();
            RenderRooms();
        };
        menu.Items.Add(favoriteItem);
        // The guest server is not a SyroTro server, so its rooms get no invite.
        if (!_guestServer && _connectedServer is not null
            && RoomInvite.CreateLink(_connectedServer, room.Id) is { } link)
        {
            var inviteItem = new MenuItem { Header = "Скопировать приглашение" };
            inviteItem.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(link);
                    CallStatusText.Text = "Приглашение скопировано: " + link;
                }
                catch (ExternalException) { CallStatusText.Text = "Не удалось скопировать приглашение: " + link; }
            };
            menu.Items.Add(inviteItem);
        }
        return menu;
    }

    private void OpenRoomSearch()
    {
        RoomSearchInput.Visibility = Visibility.Visible;
        RoomSearchInput.Focus();
        RoomSearchInput.SelectAll();
    }

    private void CloseRoomSearch()
    {
        RoomSearchInput.Clear();
        RoomSearchInput.Visibility = Visibility.Collapsed;
    }

    private void RoomSearch_Changed(object sender, TextChangedEventArgs e) => RenderRooms();

    private async void RoomSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseRoomSearch();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // The match is taken before closing, since closing clears the query.
            var room = FilteredRooms().FirstOrDefault();
            if (room is null) return;
            CloseRoomSearch();
            await JoinRoomAsync(room);
        }
    }

    /// <summary>
    /// Connects to the invite's server when needed; the room is offered once that server's room
    /// list is ready (UpdateRooms and every finished connect or join call OfferPendingInviteAsync).
    /// </summary>
    internal async Task OpenInviteAsync(RoomInvite invite)
    {
        _pendingRoomInvite = invite;
        if (_signaling.IsConnected && invite.Server == _connectedServer)
        {
            await OfferPendingInviteAsync();
            return;
        }
        await ConnectServerAsync(invite.Server.AbsoluteUri, _accounts.DisplayName ?? _preferences.DisplayName, closeSettings: false);
    }

    private async Task OfferPendingInviteAsync()
    {
        // A busy window, another server or a list that hasn't arrived yet keeps the invite for a
        // later call.
        if (_pendingRoomInvite is not { } invite || _connecting || _disconnecting || _joining
            || !_signaling.IsConnected || invite.Server != _connectedServer || !_roomListReady)
        {
            return;
        }
        _pendingRoomInvite = null;
        if (_rooms.FirstOrDefault(room => room.Id == invite.RoomId) is not { } room)
        {
            CallStatusText.Text = "Комнаты из приглашения нет на этом сервере.";
            return;
        }
        if (room.Id == _activeRoomId) return;
        if (MessageBox.Show(this, $"Войти в комнату «{room.Name}» на {invite.Server.Host}?", "Приглашение SyroTro",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await JoinRoomAsync(room);
        }
    }
}
