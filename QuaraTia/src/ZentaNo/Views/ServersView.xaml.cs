/*
 * Shows the Minecraft servers as cards and switches between loading, list, empty and error panels.
 * The first activation and the refresh button run LoadAsync, which fetches the list, binds it and
 * starts StartBackgroundLoad for images and online counts. Later activations only restart that
 * background step. Each run gets a fresh CancellationTokenSource, and CancelPending cancels the
 * previous one, including when the view is unloaded. Clicking a card navigates through
 * ShellWindow.Instance to that server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZentaNo.Controls;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services;
using ZentaNo.Services.Backend;

namespace ZentaNo.Views
{
    /// <summary>Список серверов Minecraft карточками.</summary>
    public partial class ServersView : UserControl
    {
        enum ViewState { Loading, List, Empty, Error }

        /// <summary>
        /// The same list instance is kept and rebound, and background loads iterate over it.
        /// </summary>
        readonly List<Server> _servers = new List<Server>();
        CancellationTokenSource _cancellation;
        /// <summary>
        /// Set only after a load that reached the list or empty state. Errors and cancellations
        /// leave it false, so the next activation loads fully again.
        /// </summary>
        bool _loadedOnce;

        public ServersView()
        {
            InitializeComponent();
            // При выгрузке страницы фоновые загрузки останавливаются.
            Unloaded += (s, e) => CancelPending();
        }

        public Task OnActivatedAsync()
        {
            // Полная загрузка — только при первом показе; при возврате обновляются картинки и онлайн.
            if (!_loadedOnce)
                return LoadAsync();
            // A return visit cancels any running background load and starts a new one with a fresh
            // token.
            CancelPending();
            _cancellation = new CancellationTokenSource();
            StartBackgroundLoad(_cancellation.Token);
            return Task.CompletedTask;
        }

        async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        async Task LoadAsync()
        {
            CancelPending();
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;

            // Сначала показываем состояние загрузки.
            await ShowStateAsync(ViewState.Loading);
            SubtitleText.Text = "Загружаем список…";

            try
            {
                List<Server> servers = await ServerService.LoadServersAsync(token);
                // If a newer load or an unload cancelled this one during the fetch, its result is
                // thrown away here.
                token.ThrowIfCancellationRequested();

                _servers.Clear();
                _servers.AddRange(servers);
                // ItemsSource is cleared first because assigning the same list object again would
                // not refresh the bound cards.
                ServersList.ItemsSource = null;
                ServersList.ItemsSource = _servers;
                if (_servers.Count == 0)
                {
                    SubtitleText.Text = "Серверов пока нет";
                    await ShowStateAsync(ViewState.Empty);
                }
                else
                {
                    SubtitleText.Text = DescribeCount(_servers.Count);
                    await ShowStateAsync(ViewState.List);
                    // The background step shares this load's token, so a new load or an unload
                    // stops it too.
                    StartBackgroundLoad(token);
                }
                _loadedOnce = true;
            }
            catch (OperationCanceledException)
            {
                // Ушли с экрана или начата новая загрузка.
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось загрузить список серверов", ex);
                ErrorDetails.Text = DescribeError(ex);
                SubtitleText.Text = "Список недоступен";
                await ShowStateAsync(ViewState.Error);
            }
        }

        /// <summary>Догружает картинки и онлайн серверов в фоне, когда список уже показан.</summary>
        async void StartBackgroundLoad(CancellationToken token)
        {
            try
            {
                // All image loads run in parallel and are awaited before online counts are
                // fetched.
                var imageLoads = new List<Task>(_servers.Count);
                foreach (Server server in _servers)
                    imageLoads.Add(ServerService.LoadImagesAsync(server, token));
                await Task.WhenAll(imageLoads);

                await ServerService.UpdateOnlineAsync(_servers, token);
            }
            catch (OperationCanceledException)
            {
                // Загрузку отменили.
            }
            catch (Exception ex)
            {
                // Фоновое обновление не критично: только пишем в журнал.
                Logger.Warn("Фоновая загрузка данных серверов прервана: " + ex.Message);
            }
        }

        static string DescribeCount(int count)
        {
            // This picks the Russian plural form. 11 to 14 take the many form; otherwise the last
            // digit decides. 21 gives the singular, 23 the few form, and 12 and 25 the many form.
            int mod100 = count % 100;
            int mod10 = count % 10;
            string noun;
            if (mod100 >= 11 && mod100 <= 14) noun = "серверов";
            else if (mod10 == 1) noun = "сервер";
            else if (mod10 >= 2 && mod10 <= 4) noun = "сервера";
            else noun = "серверов";
            return "Доступно " + count + " " + noun;
        }

        static string DescribeError(Exception ex)
        {
            // Network-level failures get a connection hint; everything else gets a generic retry
            // message.
            if (ex is BackendUnavailableException || ex is System.Net.Http.HttpRequestException)
                return "Сервер не отвечает. Проверьте подключение к интернету.";
            return "Попробуйте ещё раз через минуту. Подробности записаны в журнал.";
        }

        async void OnCardActivated(object sender, RoutedEventArgs e)
        {
            // The card arrives as the event's original source, and anything else is ignored.
            ServerCard card = e.OriginalSource as ServerCard;
            if (card == null) return;

            Server server = card.DataContext as Server;
            if (server == null) return;

            // Navigation goes through the static shell instance.
            await ShellWindow.Instance.NavigateToServerAsync(server);
        }

        void CancelPending()
        {
            if (_cancellation == null) return;
            try
            {
                // The source is cancelled before it is disposed. Any exception from either call is
                // swallowed, and the field is cleared either way.
                _cancellation.Cancel();
                _cancellation.Dispose();
            }
            catch { }
            _cancellation = null;
        }

        async Task ShowStateAsync(ViewState state)
        {
            // All four panels animate at once with exactly one made visible. The method returns
            // when every animation has ended.
            Task list = Animate.SetVisibleAsync(ServersScroll, state == ViewState.List, 180);
            Task loading = Animate.SetVisibleAsync(LoadingPanel, state == ViewState.Loading, 140);
            Task empty = Animate.SetVisibleAsync(EmptyPanel, state == ViewState.Empty, 160);
            Task error = Animate.SetVisibleAsync(ErrorPanel, state == ViewState.Error, 160);
            await Task.WhenAll(list, loading, empty, error);
        }
    }
}
