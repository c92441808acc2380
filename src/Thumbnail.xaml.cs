/*
 * Shows one tile of the selection screen for a movie file or a folder, with the name, a still
 * frame taken from the movie about two seconds in, and a button that passes a stored argument back
 * to the owner's handler.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Core;

namespace WinCore
{
	public partial class Thumbnail : UserControl
	{
        /// <summary>
        /// The argument is handed back unchanged; InteractiveMediaElement passes the tile's list
        /// index this way.
        /// </summary>
        public delegate void Handler(object arg);

        Handler _onClickHandler = null;
        object callbackArg = null;
		MediaPlayer player;

		public Thumbnail(double width, double height, string filename, Handler onClickHandler = null, object handlerArg = null)
		{
			InitializeComponent();

            Width = img.Width = text.Width = rect.Width = width;
            // The text line takes the full width but keeps its own height; the image fills the
            // whole tile.
            Height = img.Height = height;

            text.Text = new FileInfo(filename).Name;

            _onClickHandler = onClickHandler;
            callbackArg = handlerArg;

            // For a folder, the preview comes from the first movie file directly inside it; the
            // name shown stays the folder's name.
            if (!MediaTools.IsMovie(filename))
            {
                FileInfo[] files = new DirectoryInfo(filename).GetFiles();
                foreach (FileInfo current in files)
                {
                    if(MediaTools.IsMovie(current.Name))
                    {
                        filename = current.FullName;
                        break;
                    }
                }
            }
                
			CreateThumb(filename);
		}

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_onClickHandler != null) _onClickHandler(callbackArg);
        }

		private void CreateThumb(string mediaFile)
		{
            player = new MediaPlayer();
            player.Volume = 0.0;
            // The player is muted and set to scrub, so that the paused frame at the seek position
            // can be drawn; the seek is set right after Open.
            player.ScrubbingEnabled = true;
			player.MediaOpened += new EventHandler(player_MediaOpened);
			// A folder without a movie or an undecodable file never opens; closing the player
			// releases it, and the thumbnail stays empty.
			player.MediaFailed += (sender, e) => player.Close();
			player.Open(new Uri(mediaFile));
			player.Position = TimeSpan.FromSeconds(2);
		}

		private void player_MediaOpened(object sender, EventArgs e)
		{			
			player.Pause();


			// Draws the current video frame once into a bitmap of the tile's size at 96 dpi. The
			// frozen copy keeps the image after the player is closed.
			RenderTargetBitmap target = new RenderTargetBitmap((int)Width, (int)Height, 96, 96, PixelFormats.Pbgra32);
			DrawingVisual visual = new DrawingVisual();

			using (DrawingContext context = visual.RenderOpen())
			{
				context.DrawVideo(player, new Rect(0, 0, (int)Width, (int)Height));
			}

			target.Render(visual);
			BitmapFrame frame = BitmapFrame.Create(target).GetCurrentValueAsFrozen() as BitmapFrame;
			player.Close();
			img.Source = frame;
		}
	}
}
