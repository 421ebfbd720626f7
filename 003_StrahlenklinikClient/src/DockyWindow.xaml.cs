using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using StrahlenklinikClient.Models;
using StrahlenklinikClient.ViewModels;

namespace StrahlenklinikClient;

/// <summary>
/// Movable Docky chat window (placed bottom-left over the main window by default).
/// It is owned by the main window and shares the same MainViewModel as its
/// DataContext, so the chat status stays mirrored in both windows.
/// </summary>
public partial class DockyWindow : Window
{
    private readonly MainWindow _owner;
    private readonly DispatcherTimer _chatBusyScrollTimer;
    private INotifyCollectionChanged? _chatMessagesNotifier;
    private INotifyPropertyChanged? _viewModelNotifier;
    private bool _scrollToEndQueued;

    public DockyWindow(MainWindow owner, object dataContext)
    {
        InitializeComponent();
        _owner = owner;
        Owner = owner;
        DataContext = dataContext;

        Loaded += OnLoaded;
        LocationChanged += OnLocationChanged;
        SizeChanged += OnSizeChanged;
        Closed += OnClosed;
        DataContextChanged += OnDataContextChanged;

        _chatBusyScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _chatBusyScrollTimer.Tick += ChatBusyScrollTimer_OnTick;

        AttachChatSubscriptions(dataContext);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var stored = DockyWindowPlacement.LoadPosition();
        if (stored.HasValue)
        {
            var position = stored.Value;
            Left = position.X;
            // The stored point is the bottom-left corner. Subtracting the current height keeps the
            // bottom edge where it was. For example, stored Y 900 with height 560 gives Top 340.
            Top = position.Y - ActualHeight;
        }
        else
        {
            // The owner may not be laid out or positioned yet (zero size or NaN Left/Top); then
            // the window is placed on the primary work area instead.
            if (_owner is not null
                && _owner.ActualWidth > 0
                && _owner.ActualHeight > 0
                && !double.IsNaN(_owner.Left)
                && !double.IsNaN(_owner.Top))
            {
                Left = _owner.Left + 24;
                Top = _owner.Top + _owner.ActualHeight - ActualHeight - 24;
            }
            else
            {
                var workArea = SystemParameters.WorkArea;
                Left = workArea.Left + 24;
                Top = workArea.Bottom - ActualHeight - 24;
            }
        }
        // Runs after every placement branch, so a stored anchor from an old monitor layout is also
        // passed through EnsureOnScreen.
        EnsureOnScreen();
        QueueScrollChatToEnd();
        UpdateBusyAutoScroll();
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        // Saves Left and Top + ActualHeight, the bottom-left anchor that OnLoaded reads back. The
        // guards skip moves before load or while the height is unknown, which would store a wrong
        // anchor.
        if (IsLoaded && !double.IsNaN(Left) && !double.IsNaN(Top) && ActualHeight > 0)
        {
            DockyWindowPlacement.SavePosition(new Point(Left, Top + ActualHeight));
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsLoaded || double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }
        // The first size change comes from the initial layout (previous height 0). Shifting Top
        // then would move the window that OnLoaded just placed.
        if (e.PreviousSize.Height <= 0)
        {
            return;
        }
        // Keeps the bottom edge fixed while resizing: growing from 560 to 600 moves Top up by 40.
        // The Top change raises LocationChanged, which saves the new anchor.
        Top -= e.NewSize.Height - e.PreviousSize.Height;
        EnsureOnScreen();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The view model can outlive this window. Detaching stops its events from reaching, and
        // holding on to, a closed window.
        _chatBusyScrollTimer.Stop();
        DetachChatSubscriptions();
    }

    // When the DataContext changes, re-subscribe to the new view model.
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach before attach, so a handler is never subscribed twice or left on the old view
        // model.
        DetachChatSubscriptions();
        AttachChatSubscriptions(e.NewValue);
        QueueScrollChatToEnd();
        UpdateBusyAutoScroll();
    }

    private void AttachChatSubscriptions(object? dataContext)
    {
        if (dataContext is MainViewModel viewModel)
        {
            _chatMessagesNotifier = viewModel.ChatMessages;
            _chatMessagesNotifier.CollectionChanged += ChatMessages_OnCollectionChanged;
            _viewModelNotifier = viewModel;
            _viewModelNotifier.PropertyChanged += ViewModel_OnPropertyChanged;
        }
    }

    private void DetachChatSubscriptions()
    {
        if (_chatMessagesNotifier is not null)
        {
            _chatMessagesNotifier.CollectionChanged -= ChatMessages_OnCollectionChanged;
            _chatMessagesNotifier = null;
        }
        if (_viewModelNotifier is not null)
        {
            _viewModelNotifier.PropertyChanged -= ViewModel_OnPropertyChanged;
            _viewModelNotifier = null;
        }
    }

    private void ChatMessages_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        QueueScrollChatToEnd();
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsChatBusy) || e.PropertyName == nameof(MainViewModel.IsDockyOpen))
        {
            QueueScrollChatToEnd();
            UpdateBusyAutoScroll();
        }
    }

    private void ChatBusyScrollTimer_OnTick(object? sender, EventArgs e)
    {
        ScrollChatToEnd();
    }

    /// <summary>
    /// While IsChatBusy is true, the timer scrolls every 180 ms regardless of collection changes.
    /// It stops when busy ends or the DataContext is not a MainViewModel.
    /// </summary>
    private void UpdateBusyAutoScroll()
    {
        if (DataContext is MainViewModel viewModel && viewModel.IsChatBusy)
        {
            if (!_chatBusyScrollTimer.IsEnabled)
            {
                _chatBusyScrollTimer.Start();
            }
            return;
        }
        _chatBusyScrollTimer.Stop();
    }

    private void QueueScrollChatToEnd()
    {
        // Before load there is nothing to scroll, and OnLoaded queues a scroll itself. The flag
        // collapses many changes into one pending scroll.
        if (!IsLoaded || _scrollToEndQueued)
        {
            return;
        }
        _scrollToEndQueued = true;
        // Background priority runs after layout and render, so newly added items already have
        // containers.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _scrollToEndQueued = false;
            ScrollChatToEnd();
        }));
    }

    private void ScrollChatToEnd()
    {
        if (!IsLoaded)
        {
            return;
        }
        // Forces layout so the scroll extent includes items added since the last pass.
        ChatScrollViewer.UpdateLayout();
        ChatScrollViewer.ScrollToEnd();
        if (ChatItemsControl.Items.Count == 0)
        {
            return;
        }
        // The container can be null if none has been generated yet; then only the first
        // ScrollToEnd applies.
        if (ChatItemsControl.ItemContainerGenerator.ContainerFromIndex(ChatItemsControl.Items.Count - 1) is FrameworkElement lastContainer)
        {
            lastContainer.BringIntoView();
            ChatScrollViewer.ScrollToEnd();
        }
    }

    internal void EnsureOnScreen()
    {
        DockyWindowPlacement.EnsureOnScreen(this);
    }

    private void Header_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed; the drag is simply skipped.
                DragMove();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// async void: an exception from the jump reaches the app's DispatcherUnhandledException
    /// handler.
    /// </summary>
    private async void DockyHitSource_OnClick(object sender, RoutedEventArgs e)
    {
        // Inside the item template, the button's DataContext is its ChatMessage.
        if (sender is FrameworkElement element
            && element.DataContext is ChatMessage message
            && !string.IsNullOrWhiteSpace(message.SourceFieldKey))
        {
            await _owner.JumpToPaceFieldSourceAsync(message.SourceFieldKey);
        }
    }
}
