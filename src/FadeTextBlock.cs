using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DorneDor
{
    /// <summary>
    /// The prompt text, which fades out, changes and fades back in.
    /// </summary>
    public class FadeTextBlock : TextBlock
    {
        public void FadeText(string text)
        {
            // Before the window is shown there is nothing to fade: the text is set at full opacity.
            if (!IsLoaded)
            {
                Text = text;
                return;
            }

            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
            fadeOut.Completed += (sender, e) =>
            {
                Text = text;
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
