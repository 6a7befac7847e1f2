using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ValleRex
{
    public partial class UICooldownBar : UIWindowBase
    {
        public override string UIName => "Cooldown Bar";
        public override string UIVersion => "1.0.0";
        public override string UIFilename => "ui_cooldownbar.xaml";
        public override bool UIClickThrough => true;

        /// <summary>
        /// The icons of the last "cooldownbar" request; the bar shows one cell each, in this order.
        /// </summary>
        public static List<int> Icons = new List<int>();

        public UICooldownBar() { }

        /// <summary>
        /// Reads the third field of a "ui" request, icon ids separated by ',', for example
        /// "120,4512,87". An id that is not a number is left out.
        /// </summary>
        public static void ParseIcons(string data)
        {
            var icons = new List<int>();
            foreach (var text in data.Split(','))
            {
                if (int.TryParse(text, out var icon))
                    icons.Add(icon);
            }
            Icons = icons;
        }

        public override void OnInitialize()
        {
            InitializeComponent();
            ApplyXaml();

            var styleCell = (Style)FindResource("BorderIcon");
            var styleText = (Style)FindResource("TextBlockIcon");
            foreach (var icon in Icons)
                StackPanelIcons.Children.Add(new Border { Style = styleCell, Child = new TextBlock { Style = styleText, Text = icon.ToString() } });
        }

        public override void OnReady() { }
    }
}
