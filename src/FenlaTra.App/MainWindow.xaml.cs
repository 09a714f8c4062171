/*
 * The main window's code-behind coordinates page switching, language switching, dialogs and
 * shutdown around the MainViewModel passed to its constructor. Each navigation button carries a
 * page name in its Tag. The view model records the current page, and UpdateNavigation restyles the
 * buttons and shows the matching panel. The language buttons are disabled while a language change
 * or closing is under way, or while the view model or its cleaner is busy. PropertyChanged
 * subscriptions keep them current and are removed when the window closes. The first close request
 * is cancelled so the view model can stop asynchronously, then the window closes itself again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;
public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel;
    /// <summary>
    /// languageChangeStarted blocks further language clicks once a restart is under way;
    /// closingStarted marks that shutdown has begun; closingComplete lets the window's own second
    /// Close pass through CloseSafely.
    /// </summary>
    private bool languageChangeStarted, closingComplete, closingStarted;
    public MainWindow(MainViewModel viewModel)
    {
        this.viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        UpdateLanguageHeader();
        viewModel.PropertyChanged += LanguageStateChanged;
        // The cleaner is optional; when present, its busy changes must also re-evaluate the
        // language buttons.
        if(viewModel.Cleaner is not null) viewModel.Cleaner.PropertyChanged += LanguageStateChanged;
        Closed += (_,_) =>
        {
            // Detach the handlers added above so the view model and cleaner no longer reference
            // this window after it closes.
            viewModel.PropertyChanged -= LanguageStateChanged;
            if(viewModel.Cleaner is not null) viewModel.Cleaner.PropertyChanged -= LanguageStateChanged;
        };
        // Height is the work area minus 60 px, clamped to 620–820: a 1040 px work area gives 820,
        // and a 700 px one gives 640.
        Height=Math.Min(820,Math.Max(620,SystemParameters.WorkArea.Height-60));
        UpdateNavigation();Closing+=CloseSafely;
    }
    /// <summary>
    /// The page scrolls to the top so it opens at its start, and the buttons are restyled only
    /// after the view model has recorded the new page.
    /// </summary>
    private void NavigateClick(object sender,RoutedEventArgs e){viewModel.Navigate((string)((Button)sender).Tag!);MainScroll.ScrollToTop();UpdateNavigation();}
    private void UpdateNavigation()
    {
        // Each of these seven buttons needs a Tag, and a panel named after that Tag plus "Page".
        // Otherwise the casts below fail.
        foreach(string name in new[]{nameof(NavOverview),nameof(NavStorage),nameof(NavOptimizer),nameof(NavCleaner),nameof(NavHealth),nameof(NavHistory),nameof(NavSettings)})
        {var b=(Button)FindName(name);bool active=Equals(b.Tag,viewModel.CurrentPage);
            b.Background=active?new SolidColorBrush(Color.FromRgb(24,52,65)):Brushes.Transparent;b.Foreground=(Brush)FindResource(active?"Cyan":"Text");
            b.BorderThickness=active?new Thickness(3,0,0,0):new Thickness(0);b.BorderBrush=(Brush)FindResource("Cyan");
            // Each page panel is named after its button's tag; only the current one is shown.
            ((UIElement)FindName(b.Tag+"Page")).Visibility=active?Visibility.Visible:Visibility.Collapsed;
        }
    }
    private async void RefreshClick(object sender,RoutedEventArgs e)
    {
        // Performance figures are re-read only when the Optimizer page is showing.
        await viewModel.RefreshAsync(true);
        if(viewModel.CurrentPage=="Optimizer") await viewModel.RefreshPerformanceAsync();
    }
    private async void PerformanceReadClick(object sender,RoutedEventArgs e){await viewModel.RefreshPerformanceAsync();}
    private void StoragePrepareClick(object sender,RoutedEventArgs e)
    {new StoragePreparationWindow(viewModel.Cleaner?.StorageReport){Owner=this}.ShowDialog();}
    private async void StorageFolderClick(object sender,RoutedEventArgs e)
    {
        // Ignored while the view model or the cleaner is working. A missing cleaner does not count
        // as busy here.
        if(viewModel.IsBusy||(viewModel.Cleaner?.IsBusy??false))return;
        var dialog=new Microsoft.Win32.OpenFolderDialog{Title=LocalText.Display("Dossier précis · lecture seule"),Multiselect=false};
        // Analysis runs only if the dialog was confirmed and a cleaner exists.
        if(dialog.ShowDialog(this).GetValueOrDefault()&&viewModel.Cleaner is not null)await viewModel.Cleaner.AnalyzeLargeAsync(dialog.FolderName);
    }
    internal static string ReadUserGuide()
    {
        string root=ApplicationPaths.ResolveRoot();
        // The guide sits under "docs" in development and "Documentation" otherwise, and the file
        // name follows the current language.
        string directory=ShieldStorageLocations.IsDevelopment?"docs":"Documentation";
        string name=LocalText.IsEnglish?"V1_USER_GUIDE.en.txt":"V1_USER_GUIDE.txt";
        // 128 * 1024 = 131,072 is passed as the size argument to the verified read.
        return ShieldStorageLocations.ReadVerifiedText(Path.Combine(root,directory,name),128*1024);
    }
    private void UserGuideClick(object sender,RoutedEventArgs e)
    {
        try
        {
            var window=new Window{Owner=this,Title=LocalText.Display("TRINITY · guide utilisateur"),Width=800,Height=650,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=(Brush)FindResource("Background"),Foreground=(Brush)FindResource("Text")};
            window.Content=new TextBox{Text=ReadUserGuide(),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(20),FontSize=14,Background=(Brush)FindResource("Background"),Foreground=(Brush)FindResource("Text")};
            window.ShowDialog();
        }
        catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Read or dialog failures are reported to the user instead of ending the application.
            MessageBox.Show(this,LocalText.Display("Guide indisponible : "+ex.Message),LocalText.Display("FENLATRA"));
        }
    }
    /// <summary>
    /// The language is saved first; only then does this process start its successor, which waits
    /// for this one to exit (App.OnStartup), and close. After a failed save or start this process
    /// keeps running in its language and the buttons are usable again.
    /// </summary>
    private async void LanguageHeaderClick(object sender,RoutedEventArgs e)
    {
        var language=(string)((Button)sender).Tag;
        // Clicks on the language already in use, or during a restart or shutdown, do nothing.
        if(languageChangeStarted||closingStarted||language==LocalText.Language)return;
        try
        {
            await viewModel.SaveLanguageAsync(language);
            // The flag is set only after the save succeeds, and the buttons are disabled before
            // the successor starts.
            languageChangeStarted=true;UpdateLanguageHeader();
            // The successor receives the restart switch and this process's id. A missing
            // executable path throws InvalidOperationException, which the handler below catches.
            Process.Start(Environment.ProcessPath??throw new InvalidOperationException("Chemin du programme inconnu."),["--language-restart",Environment.ProcessId.ToString()]);
            Close();
        }
        catch(Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Clearing the flag re-enables the buttons so the user can try again.
            languageChangeStarted=false;UpdateLanguageHeader();
            MessageBox.Show(this,LocalText.Display("Changement de langue impossible : "+ex.Message),LocalText.Display("FENLATRA"));
        }
    }
    private void LanguageStateChanged(object? sender,PropertyChangedEventArgs e)
    {if(e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.Language) or null)UpdateLanguageHeader();}
    private void UpdateLanguageHeader()
    {
        bool blockLanguageChange=languageChangeStarted||closingStarted||viewModel.IsBusy||(viewModel.Cleaner?.IsBusy??false);
        foreach(Button button in new[]{LanguageFrButton,LanguageEnButton})
        {
            bool active=Equals(button.Tag,LocalText.Language);
            button.IsEnabled=!blockLanguageChange;
            button.Background=active?new SolidColorBrush(Color.FromRgb(24,52,65)):Brushes.Transparent;
            button.Foreground=(Brush)FindResource(active?"Cyan":"Muted");
            button.BorderBrush=active?(Brush)FindResource("Violet"):Brushes.Transparent;
            button.FontWeight=active?FontWeights.SemiBold:FontWeights.Normal;
            // Screen readers see the active language as "Selected"; the other gets an empty
            // status.
            System.Windows.Automation.AutomationProperties.SetItemStatus(button,active?"Selected":"");
        }
    }
    internal async Task ResumeTrialAsync()
    {
        // Unlike the other handlers, a missing cleaner counts as busy here, so nothing runs
        // without one.
        if(viewModel.IsBusy||(viewModel.Cleaner?.IsBusy??true))return;
        try
        {
            var proposal=await HubFreeTrial.PrepareResumeProposalAsync(viewModel.Cleaner!.Engine, CancellationToken.None);
            // Without a proposal or a cleaning plan, the user gets the trial notice instead.
            if(proposal?.Cleaner is not{} plan)
            {
                MessageBox.Show(this,HubFreeTrial.Notice(),"TRINITY HUB");
                return;
            }
            var confirmation=new CleanerConfirmationWindow(plan,true){Owner=this};
            // The confirmation window starts with the recycle options taken from the proposal.
            confirmation.SetRecycle(proposal.RecycleCleaner,proposal.Recycle);
            // Execution uses the consent checkbox and the recycle choices as they stand when the
            // dialog is accepted.
            if(confirmation.ShowDialog().GetValueOrDefault())
                await viewModel.Cleaner!.ExecuteAsync(plan,confirmation.Consent.IsChecked==true,confirmation.RecycleCleaner,confirmation.RecyclePlan,confirmation.RecycleConsent);
        }
        catch(Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {MessageBox.Show(this,e.Message,"TRINITY HUB");}
    }
    private async void HubAccountClick(object s,RoutedEventArgs e)
    {
        if(viewModel.IsBusy||(viewModel.Cleaner?.IsBusy??false))return;
        // After the account window closes, the trial state is re-read, since the account may have
        // changed.
        try{new HubAccountWindow{Owner=this}.ShowDialog();if(viewModel.Cleaner is not null)await viewModel.Cleaner.RefreshTrialAsync();}
        catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {MessageBox.Show(this,LocalText.Get("HubUnavailable"),"FENLATRA");}
    }
    private void LocalUpdateClick(object s,RoutedEventArgs e){new LocalUpdateWindow{Owner=this}.ShowDialog();}
    private async void SettingsClick(object sender,RoutedEventArgs e){await viewModel.SaveSettingsAsync();}
    private async void CloseSafely(object? sender,CancelEventArgs e)
    {
        // Every close request is cancelled until StopAsync has finished. Repeated requests during
        // the stop are cancelled without starting another stop. Disabling the window blocks input
        // in the meantime.
        if(closingComplete)return;e.Cancel=true;if(closingStarted)return;closingStarted=true;IsEnabled=false;
        // The finally block closes the window even if stopping fails. Close is queued on the
        // dispatcher, and closingComplete lets that call through.
        try{await viewModel.StopAsync();}
        finally{closingComplete=true;_=Dispatcher.BeginInvoke(Close);}
    }
}
