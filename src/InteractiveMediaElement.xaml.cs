/*
 * Watches for a removable drive, makes a local repaired copy of each movie on it by running MP4Box
 * twice, then shows a thumbnail grid of those copies and plays the chosen one under global
 * hotkeys. driveCheckTimer drives everything: each tick calls repairMovies, which counts the
 * movies that have no local copy yet and starts at most one repair on a worker thread. On that
 * thread, proc1_Exited chains into startRepairProcess2, and proc2_Exited frees
 * currentRepairProcesId so that a later tick can start the next file. Once doneRepairing is set, a
 * tick lists the output folder into mediafiles, keeps a copy in mediafilesRoot and builds the
 * selection screen. LoadAndPlay registers the hotkeys and StopMedia removes them, while pulling
 * the drive hides the control and deletes every local copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using Core;

namespace WinCore
{
    /// <summary>
    /// Interaction logic for InteractiveMediaElement.xaml
    /// </summary>
	public partial class InteractiveMediaElement : UserControl
    {
        /// <summary>
        /// Top-level listing of the output folder, taken when the selection screen is built;
        /// StopMedia restores mediafiles from it after a folder's contents have replaced the list,
        /// so thumbnail indexes stay valid.
        /// </summary>
        private List<string> mediafilesRoot;

        /// <summary>
        /// Drive adopted by driveCheckTimer_Tick; its VolumeLabel is compared on each tick to
        /// notice a different stick.
        /// </summary>
        private DriveInfo removableDisk = null;
        /// <summary>
        /// First ready removable drive as seen by the latest repairMovies pass; its Name is the
        /// root that is swapped for the output folder when a path is mapped.
        /// </summary>
        private DriveInfo repairRemovableDisk = null;
        private DispatcherTimer driveCheckTimer = new DispatcherTimer();
        /// <summary>
        /// Rewind timer: while it runs the media is paused and stepped backwards on each tick.
        /// </summary>
        private DispatcherTimer FBtimer = new DispatcherTimer();
        private DispatcherTimer infoUpdateTimer = new DispatcherTimer();

        public delegate void Handler();

        public Handler OnActivate = null;
        public Handler OnDeactivate = null;

        private int currentMedia;
        private TimeSpan mediaPosition;

        private DispatcherTimer repairTimer = new DispatcherTimer();
        private string repairResult = string.Empty;
        private SortedDictionary<string, string> repairList = new SortedDictionary<string, string>();
        /// <summary>
        /// Zero means that no repair is running. It is 1 between the start of a repair on the UI
        /// thread and the process start on the worker thread, and after that it holds the MP4Box
        /// process id, which keys repairList.
        /// </summary>
        private int currentRepairProcesId = 0;
        /// <summary>
        /// Set once a repairMovies pass finds no movie without a local copy; it is cleared only
        /// when the drive is removed.
        /// </summary>
        private bool doneRepairing = false;
        private int nrFilesToRepair = 0;
        /// <summary>
        /// Keeps the selection screen from being rebuilt on every tick after the repairs are done.
        /// </summary>
        private bool selectionShown = false;
        private FileSystemInfo currentRepairFile = null;
        private GlobalHotKeys ghk;

		public bool Active
		{
			// The control counts as active while its container is visible; the drive-removal and
			// repair-error paths hide it.
			get { return element.IsVisible; }
		}

        public InteractiveMediaElement()
        {
            this.InitializeComponent();

            // In the designer, no timers are started and no handlers are attached.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            driveCheckTimer.Tick += new EventHandler(driveCheckTimer_Tick);
            driveCheckTimer.Interval = TimeSpan.FromSeconds(2.5);
            driveCheckTimer.Start();

            repairTimer.Tick += new EventHandler(repairTimer_Tick);
            repairTimer.Interval = TimeSpan.FromSeconds(2.5);
            // Rewrites the repair status text every 2.5 s, taking the entries from repairList.
            repairTimer.Start();

            Loaded += new RoutedEventHandler(InteractiveMediaElement_Loaded);
            Unloaded += new RoutedEventHandler(InteractiveMediaElement_Unloaded);

            // Scrubbing makes the frame update when Position changes while the media is paused,
            // which the rewind relies on.
            mediaElem1.ScrubbingEnabled = true;

            FBtimer.Interval = TimeSpan.FromSeconds(0.25);
            FBtimer.Tick += new EventHandler(FBtimer_Tick);

            infoUpdateTimer.Tick += new EventHandler(infoUpdateTimer_Tick);
            infoUpdateTimer.Interval = TimeSpan.FromSeconds(0.25);
            infoUpdateTimer.Start();
        }

        public Uri Source
        {
            // Write-only: setting a source starts playback at once.
            set
            {
                mediaElem1.Source = value;
                PlayMedia();
            }
        }

        public bool InfoVisible
        {
            set
            {
                rect.Visibility = time.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void infoUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Shows, for example, "00:01:05.250  @-4x speed" during a rewind; the minus sign
            // appears only while FBtimer runs.
            time.Text = mediaElem1.Position.ToString(@"hh\:mm\:ss\.fff") + "  @" + (FBtimer.IsEnabled ? "-" : "") + speedRatio.ToString() + "x speed";
        }

        private void InteractiveMediaElement_Loaded(object sender, RoutedEventArgs e)
        {
            // Hidden until there is something to show; driveCheckTimer_Tick and repairMovies make
            // it visible later.
            if (mediaElem1.Source == null) element.Visibility = Visibility.Hidden;

            // Sizes the viewport, the video, the selection grid and the background to the
            // control's own Width and Height, so the video starts unzoomed at left and top 0.
            element.Width = mediaElem1.Width = selectionPopup.Width = back.Width = Width;
            element.Height = mediaElem1.Height = selectionPopup.Height = back.Height = Height;

            converting.Width = back.Width - 60;

            // Puts the info bar near the bottom edge: the rectangle sits 60 px up and the time
            // text sits 64 px up, over it.
            rect.SetValue(Canvas.TopProperty, element.Height - 60);
            time.SetValue(Canvas.TopProperty, element.Height - 64);
        }

        private void BindKeys()
        {
            // Hotkeys are registered against the parent window, so they act only while playback is
            // active and are removed by StopMedia, by Unloaded and by drive removal.
            Window parentWindow = XamlTools.GetParentWindow(this);
            ghk = new GlobalHotKeys(parentWindow);

            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Q), FastBackwards);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Return), PlayMedia);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.E), FastForward);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.A), LoadNextMovie);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.S), StopMedia);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.D), PauseMedia);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Z), SlowMotionToggle);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Left), PanLeft);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Up), PanUp);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Right), PanRight);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.Down), PanDown);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.OemPlus), ZoomIn);
            ghk.RegisterHotKey((uint)KeyInterop.VirtualKeyFromKey(Key.OemMinus), ZoomOut);    
        }

        private void InteractiveMediaElement_Unloaded(object sender, EventArgs e)
        {
            driveCheckTimer.Stop();
            FBtimer.Stop();
            infoUpdateTimer.Stop();

			if (ghk != null)
				ghk.UnregisterAll();
        }

        private void FBtimer_Tick(object sender, EventArgs e)
        {
            // Each 0.25 s tick steps back speedRatio/4 seconds, so the rewind runs at speedRatio
            // times real time: at 4x it steps back 1 s per tick, which is 4 s each second.
            mediaElem1.Position = mediaElem1.Position.Subtract(TimeSpan.FromSeconds(speedRatio / 4));
        }

        private double speedRatio = 1.0;

        private void FastBackwards()
        {
            // A fresh rewind starts from 1, so the first press gives 2x and each further press
            // doubles the rate up to 64x.
            if (!FBtimer.IsEnabled)
                speedRatio = 1.0;

            speedRatio *= 2.0;

            if (speedRatio > 64)
            {
                speedRatio = 64;
            }
            mediaElem1.SpeedRatio = speedRatio;

            // The media stays paused during the rewind; the motion comes only from FBtimer moving
            // Position.
            mediaElem1.Pause();
            FBtimer.Start();
        }

        private void PlayMedia()
        {
            // At the end of the media, Stop returns Position to the start, so Play restarts the
            // movie and does not stay on the last frame.
            if (mediaElem1.NaturalDuration.HasTimeSpan && mediaElem1.Position >= mediaElem1.NaturalDuration.TimeSpan)
                mediaElem1.Stop();

            // Play always resets to normal speed and ends any rewind.
            speedRatio = 1.0;
            mediaElem1.SpeedRatio = speedRatio;
            mediaElem1.Play();
            FBtimer.Stop();
        }

        /// <summary>
        /// Pixel size of each tile on the selection screen.
        /// </summary>
        private Size thumbSize = new Size(445, 250);

        private void FastForward()
        {
            // Coming from a rewind, the forward speed restarts at 1, so the first press gives 2x;
            // otherwise the current ratio doubles, so 0.5x slow motion goes to 1x and 8x goes to
            // 16x.
            if (FBtimer.IsEnabled)
                speedRatio = 1.0;
            
            FBtimer.Stop();

            speedRatio *= 2.0;

            if (speedRatio > 64)
            {
                speedRatio = 64;
            }

            mediaElem1.SpeedRatio = speedRatio;
            mediaElem1.Play();
        }

        private void LoadNextMovie()
        {
            if (mediafiles.Count == 0) return;

            // Keeps the playback position so that the next movie opens at about the same point in
            // time.
            mediaPosition = mediaElem1.Position;
            // Wraps to the first entry after the last, also while the loop skips folder entries.
            currentMedia = (currentMedia + 1) % mediafiles.Count;
            while (!MediaTools.IsMovie(mediafiles[currentMedia]))
                currentMedia = (currentMedia + 1) % mediafiles.Count;

            LoadMovie(currentMedia);
        }

        private void LoadMovie(int idx)
        {
            mediaElem1.Source = new Uri("file:///" + mediafiles[idx]);
            // Starts one second before the kept position.
            mediaElem1.Position = mediaPosition.Subtract(TimeSpan.FromSeconds(1.0));
        }

        /// <summary>
        /// idx is an object because it comes back through Thumbnail.Handler as the index that
        /// PopulateMovieSelectionScreen gave the tile.
        /// </summary>
        private void LoadAndPlay(object idx)
        {
            // A folder tile replaces mediafiles with that folder's movies and subfolders and plays
            // the first entry; mediafilesRoot still holds the top-level list.
            if (!MediaTools.IsMovie(mediafiles[(int)idx]))
            {                
                GetMovies(new DirectoryInfo(mediafiles[(int)idx]));
                idx = 0;
            }
            
            currentMedia = (int)idx;
            LoadMovie((int)idx);

            selectionPopup.Visibility = Visibility.Hidden;
            time.Visibility = Visibility.Visible;
            rect.Visibility = Visibility.Visible;

            // Registered on each start of playback and removed again by StopMedia, so the arrow
            // keys, Return and the letter keys drive the player only while a movie plays.
            BindKeys();

            PlayMedia();
        }

        private void StopMedia()
        {
            mediaElem1.Stop();
            FBtimer.Stop();

			ghk.UnregisterAll();

            ShowMovieSelectionScreen();
            mediaElem1.Source = null;
            // Returns to the top-level list, so the indexes on the shown thumbnails match
            // mediafiles again.
            mediafiles = new List<string>(mediafilesRoot);
        }
        
        private void PauseMedia()
        {
            mediaElem1.Pause();
            FBtimer.Stop();
        }
        
        private void AddAndLimitLeft(double increase)
        {
            // Left is never above 0, so the video's left edge stays at or beyond the viewport's
            // left edge.
            double left = (double)mediaElem1.GetValue(Canvas.LeftProperty);

            left += increase;
            if (left > 0) left = 0;
            // Clamps left to the range from element.Width - mediaElem1.Width to 0, so the zoomed
            // video always covers the viewport: with a viewport of 800 and a video of 880, left
            // stays between -80 and 0, and an unzoomed video cannot move.
            if (left < element.Width - mediaElem1.Width) left = element.Width - mediaElem1.Width;

            mediaElem1.SetValue(Canvas.LeftProperty, left);
        }
        private void AddAndLimitTop(double increase)
        {
            // Same clamp as AddAndLimitLeft, applied on the vertical axis.
            double top = (double)mediaElem1.GetValue(Canvas.TopProperty);

            top += increase;
            if (top > 0) top = 0;
            if (top < element.Height - mediaElem1.Height) top = element.Height - mediaElem1.Height;

            mediaElem1.SetValue(Canvas.TopProperty, top);
        }

        private void PanLeft()
        {
            // A positive step moves the video right, which shows more of its left side.
            AddAndLimitLeft(20.0);
        }

        private void PanUp()
        {
            AddAndLimitTop(20.0);
        }

        private void PanRight()
        {
            AddAndLimitLeft(-20.0);
        }

        private void PanDown()
        {
            AddAndLimitTop(-20.0);
        }

        private void ZoomIn()
        {
            double oldWidth = mediaElem1.Width;
            double oldHeight = mediaElem1.Height;

            // Each step enlarges the video by 10% in both directions; CorrectViewport then shifts
            // it to keep the centre of the view in place.
            mediaElem1.Width *= 1.1;
            mediaElem1.Height *= 1.1;

            CorrectViewport(oldWidth, oldHeight);
        }

        private void ZoomOut()
        {
            // Stops zooming out once either dimension, truncated to whole pixels, no longer
            // exceeds the viewport.
            if ((int)mediaElem1.Width <= element.Width || (int)mediaElem1.Height <= element.Height)
                return;

            double oldWidth = mediaElem1.Width;
            double oldHeight = mediaElem1.Height;

            mediaElem1.Width /= 1.1;
            mediaElem1.Height /= 1.1;

            CorrectViewport(oldWidth, oldHeight);
        }

        private void SlowMotionToggle()
        {
            // Any fast-forward speed drops to 1 first, so the first press gives 0.5x and each
            // further press halves the speed again, to 0.25x, then 0.125x.
            if (speedRatio > 1)
                speedRatio = 1.0;
            
            FBtimer.Stop();

            speedRatio /= 2.0;

            mediaElem1.SpeedRatio = speedRatio;
            mediaElem1.Play();
        }
        
        private void CorrectViewport(double oldWidth, double oldHeight)
        {
            double diffw = mediaElem1.Width - oldWidth;
            double diffh = mediaElem1.Height - oldHeight;

            double left = (double)mediaElem1.GetValue(Canvas.LeftProperty);
            double top = (double)mediaElem1.GetValue(Canvas.TopProperty);
            
            // x and y give the view's centre in the old video coordinates; left and top are never
            // above 0, so their absolute values are the scroll offsets.
            double x = Math.Abs(left) + this.element.Width / 2;
            double y = Math.Abs(top) + this.element.Height / 2;

            // Shifts the video by the share of its growth that lies before the centre. From 800 px
            // wide at left 0, a zoom to 880 gives diffw 80 and x/oldWidth 0.5, so the shift is -40
            // and the centre stays at 440, the middle of the new width.
            AddAndLimitLeft(-diffw * (x / oldWidth));
            AddAndLimitTop(-diffh * (y / oldHeight));
        }
        
        private void GetMovies(DirectoryInfo dir = null)
        {
            if(dir == null)
            {
                // With no folder given, lists the top level of the local repair output folder,
                // created here when no movie was repaired yet.
                dir = Directory.CreateDirectory("c:\\DalbeRa\\repairfiles\\");
            }

            // Nothing is listed while no drive is adopted, so mediafiles keeps its old contents.
            if (removableDisk != null)
            {
                FileSystemInfo[] files = dir.GetFileSystemInfos();

                mediafiles.Clear();
                // Reset because the indexes no longer refer to the earlier list.
                currentMedia = -1;
                foreach (FileSystemInfo file in files)
                {
                    // Keeps movie files and any subfolders that contain a movie; all other entries
                    // are skipped.
                    if (file.GetType() == typeof(FileInfo) && MediaTools.IsMovie(file.Name) ||
                        file.GetType() == typeof(DirectoryInfo) && MediaTools.ContainsMovie((DirectoryInfo)file))
                    {
                    mediafiles.Add(file.FullName);
                    }
                }
            }
        }

        private List<string> mediafiles = new List<string>();

        private void ShowMovieSelectionScreen()
        {
            if (selectionPopup.Children.Count > 0)
            {
                // The layout is updated before Focus so that the newly added tiles can take focus;
                // the first tile gets it, which allows keyboard selection.
                selectionPopup.UpdateLayout();
                selectionPopup.Visibility = Visibility.Visible;
                ((Thumbnail)selectionPopup.Children[0]).button.Focus();
            }
        }

        private void PopulateMovieSelectionScreen()
        {
            selectionPopup.Children.Clear();

            for (int i = 0; i < mediafiles.Count; ++i)
            {
                string current = mediafiles[i];
                // The loop index travels with the tile and comes back to LoadAndPlay on a click.
                Thumbnail thumb = new Thumbnail(thumbSize.Width, thumbSize.Height, current, LoadAndPlay, i);
                selectionPopup.Children.Add(thumb);
            }
        }

        //automatically see if there are new future files; if yes, show the movie selection process
        private void driveCheckTimer_Tick(object sender, EventArgs e)
        {
            //check if movies in the folder are the same as when the player started
            repairMovies(false);
            // The owner is asked to activate on every tick while files still lack a local copy or
            // the repairs have not finished.
            if (nrFilesToRepair > 0 || !doneRepairing)
            {
                if (OnActivate != null) OnActivate();
            }            
            //find if the drive is still plugged in
            var drivesIterator = DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.DriveType == DriveType.Removable);

            // A drive is adopted when none is held or when the first ready removable drive has a
            // different volume label; a second repair pass then runs right away with the new
            // drive.
            if (drivesIterator.Count() > 0 &&
                (removableDisk == null || removableDisk.VolumeLabel != drivesIterator.First().VolumeLabel))
            {
                removableDisk = drivesIterator.First();
                repairMovies(true);
            }
            // remove removable drives
            else if (removableDisk != null && drivesIterator.Count() == 0)
            {
                mediaElem1.Source = null;
                removableDisk = null;
                element.Visibility = Visibility.Hidden;
                selectionShown = false;
                doneRepairing = false;

                // A stick pulled during playback leaves the hotkeys of that playback registered.
                if (ghk != null)
                    ghk.UnregisterAll();

                // Removing the stick deletes every repaired copy. File and folder deletes ignore
                // errors, such as a file that MP4Box is still writing. The folder is created first
                // for a stick pulled before anything made it.
                Directory.CreateDirectory("c:\\DalbeRa\\repairfiles\\");
                string[] files = Directory.GetFiles("c:\\DalbeRa\\repairfiles\\");

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }catch(Exception e1) { }
                }

                string[] directories = Directory.GetDirectories("c:\\DalbeRa\\repairfiles\\");
                foreach (string directory in directories)
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }catch(Exception e1) { }
                }
                try
                {
                    Directory.Delete("c:\\DalbeRa\\repairfiles\\", true);
                }catch(Exception e2) { }

                if (OnDeactivate != null)
                    OnDeactivate();
            }
            else
            {
                // While repairs are pending, the repair status stays on screen and no selection
                // screen is built.
                if (!doneRepairing) {
                    return;
                }

                if (!selectionShown  )
                {
                    loadingImage.Visibility = Visibility.Hidden;
                    converting.Visibility = Visibility.Hidden;
                    element.Visibility = Visibility.Visible;
                    // Lists the output folder itself; the copies keep the folder layout of the
                    // stick, so subfolders appear as folder tiles.
                    GetMovies();
                    mediafilesRoot = new List<string>(mediafiles);
                    PopulateMovieSelectionScreen();
                    ShowMovieSelectionScreen();
                    selectionShown = true;
                    if (OnActivate != null) OnActivate();
                }
            }            
        }

        private void repairMovies(bool firstTime)
        {
            nrFilesToRepair = 0;

            // Only the first ready removable drive is scanned, the same one that
            // driveCheckTimer_Tick adopts.
            var drivesIterator = DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.DriveType == DriveType.Removable);

            if (drivesIterator.Count() > 0)
            {
                repairRemovableDisk = drivesIterator.First();

                // A new or different stick drops the old status lines; the list is locked because
                // the worker thread adds entries to it.
                if(removableDisk == null || removableDisk.VolumeLabel != repairRemovableDisk.VolumeLabel  )
                {
                    lock (repairList)
                    repairList.Clear();
                }

                FileSystemInfo[] files = repairRemovableDisk.RootDirectory.GetFileSystemInfos("*", SearchOption.AllDirectories);

                foreach (FileSystemInfo file in files)
                {
                    // A movie counts as needing repair while its mapped path in the output folder
                    // is missing: the drive root, for example E:\, becomes the output folder, so
                    // E:\clips\a.mp4 maps to clips\a.mp4 under that folder. The file counts until
                    // its final .mp4 exists, which is after both MP4Box steps.
                    if(MediaTools.IsMovie(file.Name) && !File.Exists(file.FullName.Replace(repairRemovableDisk.Name, "c:\\DalbeRa\\repairfiles\\")))
                    {
                        ++nrFilesToRepair;
                    }

                    if (MediaTools.IsMovie(file.Name) && currentRepairProcesId == 0 && !File.Exists(file.FullName.Replace(repairRemovableDisk.Name, "c:\\DalbeRa\\repairfiles\\")))
                    {
                        
                        // Claims the slot at once on the UI thread, so the rest of this loop and
                        // any later ticks start no second repair before the worker replaces the
                        // placeholder with the process id.
                        currentRepairProcesId = 1;

                        converting.SetValue(Canvas.TopProperty, element.Height / 2 - 100);
                        loadingImage.SetValue(Canvas.TopProperty, element.Height / 2 - 180);
                        loadingImage.SetValue(Canvas.LeftProperty, element.Width / 2 - 300);

                        loadingImage.Visibility = Visibility.Visible;
                        selectionPopup.Children.Clear();

                        converting.Text = "Recovering corrupt files (" + nrFilesToRepair.ToString() + " remaining). Do not remove the USB stick. This can take up to several minutes depending on your hardware.";
                        converting.Visibility = Visibility.Visible;
                        element.Visibility = Visibility.Visible;
                        time.Visibility = Visibility.Hidden;
                        rect.Visibility = Visibility.Hidden;
                        XamlTools.Refresh(converting);
                        XamlTools.Refresh(element);
                        // Runs on the UI thread from both failure paths. It leaves the message
                        // visible for three seconds and then hides the repair screen and the
                        // control.
                        Action<Exception> showRepairError = e1 => {
                            converting.Text += "\nError recovering the file: " + e1.Message;
                            XamlTools.Refresh(element);
                            Thread.Sleep(3000);
                            converting.Visibility = Visibility.Hidden;
                            loadingImage.Visibility = Visibility.Hidden;
                            mediaElem1.Source = null;
                            repairRemovableDisk = null;
                            element.Visibility = Visibility.Hidden;
                        };
                        try
                        {
                            // The repair blocks for up to 10 minutes per MP4Box step, so it runs
                            // off the UI thread. A failure there, such as a missing MP4Box, is
                            // shown on the UI thread and ends the repair, so a later tick starts
                            // one again.
                            Thread workerThread = new Thread(() => {
                                try
                                {
                                    startRepairProcess1(file);
                                }catch(Exception e2) {
                                    Dispatcher.Invoke(showRepairError, e2);
                                    currentRepairProcesId = 0;
                                }
                            });
                            workerThread.Start(); 
                        }catch(Exception e1) {
                            showRepairError(e1);
                        }
                       
                        
                    }
                }
                
                if(nrFilesToRepair == 0)
                {
                    // Done only when a whole pass over the stick finds every movie already copied,
                    // including the file that was being repaired.
                    doneRepairing = true;
                }
                
            }
            else
            {
                repairRemovableDisk = null;
            }
        }

        void startRepairProcess1(FileSystemInfo file)
        {
            currentRepairFile = file;
            // The .h264 output and its folder sit at the mapped path, next to where the repaired
            // .mp4 will be written.
            string h264File = currentRepairFile.FullName.Replace(repairRemovableDisk.Name, "c:\\DalbeRa\\repairfiles\\").Replace(".mp4",".h264");
            string dirName = h264File.Substring(0,h264File.LastIndexOf("\\"));
            Directory.CreateDirectory(dirName);
            // First step: extract track 1 of the movie as a raw stream.
            ProcessStartInfo start = new ProcessStartInfo("C:/DalbeRa/mp4box/MP4Box.exe", "-raw 1 " + QuoteArgument(currentRepairFile.FullName) + " -out " + QuoteArgument(h264File));
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // Standard output is redirected and read asynchronously through BeginOutputReadLine,
            // which drains the pipe so that the tool is not held on a full output buffer.
            start.RedirectStandardOutput = true;

            Process proc1 = new Process();
            proc1.StartInfo = start;
            proc1.StartInfo.RedirectStandardInput = true;

            proc1.Exited += new EventHandler(proc1_Exited);
            proc1.Disposed += new EventHandler(proc1_Exited);  
            proc1.ErrorDataReceived += new DataReceivedEventHandler(proc1_Exited);

            proc1.Start();

            // Replaces the placeholder 1 and is used as the repairList key until proc2_Exited
            // or a failure on the worker thread resets it to 0.
            currentRepairProcesId = proc1.Id;

            lock (repairList)
            repairList.Add(proc1.Id.ToString(), currentRepairFile.FullName + ": Repairing...");

            proc1.BeginOutputReadLine();

            // Waits at most 600000 ms, which is 10 minutes. Dispose then raises Disposed, which
            // runs proc1_Exited on this worker thread and so chains the second step in the same
            // call.
            proc1.WaitForExit(600000);
            proc1.Dispose();
        }

        void startRepairProcess2(FileInfo file)
        {
            // Second step: wrap the raw stream into an .mp4 at the mapped path at 30 fps; this
            // .mp4 is what repairMovies checks for.
            ProcessStartInfo start = new ProcessStartInfo("C:/DalbeRa/mp4box/MP4Box.exe", "-add " + QuoteArgument(file.FullName) + " " + QuoteArgument(file.FullName.Replace(".h264", ".mp4")) + " -fps 30");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;

            Process proc2 = new Process();
            proc2.StartInfo = start;
            proc2.StartInfo.RedirectStandardInput = true;

            proc2.Exited += new EventHandler(proc2_Exited);
            proc2.Disposed += new EventHandler(proc2_Exited);
            proc2.ErrorDataReceived += new DataReceivedEventHandler(proc2_Exited);

            proc2.Start();
           

            proc2.BeginOutputReadLine();

            // As in step one, Dispose raises Disposed, which runs proc2_Exited to mark the entry
            // done and free the repair slot.
            proc2.WaitForExit(600000);
            proc2.Dispose();
            try
            {
                // The intermediate .h264 is removed once the .mp4 has been written.
                File.Delete(file.FullName);
            }catch(Exception e1) { }
            currentRepairFile = null;           
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes are doubled only
        /// when a quote follows them, including the closing quote, and each embedded quote is
        /// escaped: a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    ++backslashes;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private void proc1_Exited(object sender, EventArgs e)
        {
            // The stick's root is taken from the file itself, since the UI thread nulls
            // repairRemovableDisk when the stick is pulled during the repair.
            string repairedFile = currentRepairFile.FullName.Replace(Path.GetPathRoot(currentRepairFile.FullName), "c:\\DalbeRa\\repairfiles\\");
            // A missing .h264 means the extraction failed. The original is then copied as it is,
            // so it counts as done and is not repaired again on every check.
            if (File.Exists(repairedFile.Replace(".mp4", ".h264")))
            {
                FileInfo file = new FileInfo(repairedFile.Replace(".mp4", ".h264"));
                startRepairProcess2(file);
            }else
            {
                try
                {
                    File.Copy(currentRepairFile.FullName, repairedFile, true);
                }catch(Exception e1) { }
                // Called directly with null arguments to record the copy as done and free the
                // repair slot.
                proc2_Exited(null,null);
            }
        }

        private void proc2_Exited(object sender, EventArgs e)
        {
            currentRepairFile = null;
            lock (repairList)
            repairList[currentRepairProcesId.ToString()] = repairList[currentRepairProcesId.ToString()].Substring(0, repairList[currentRepairProcesId.ToString()].LastIndexOf(':')) + ": Done!";
            // Zero lets the next repairMovies pass start the next file.
            currentRepairProcesId = 0;
        }

        private void repairTimer_Tick(object sender, EventArgs e)
        {
            // Rebuilds the whole status text every 2.5 s: one header line with the remaining
            // count, then one line per repair in key order, taken under the same lock the worker
            // thread uses.
            converting.Text = "Currently repairing corrupt files (" + nrFilesToRepair.ToString() + " remaining), please do not remove the USB stick\n";
            if(repairList.Count > 0)
            {
                lock (repairList)
                foreach(KeyValuePair<string,string> entry in repairList)
                {
                    converting.Text += entry.Value + "\n";
                }
                XamlTools.Refresh(converting);
                XamlTools.Refresh(element);
            }
        }
    }
}
