using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Diagnostics;
using System.Runtime.Serialization.Json;

namespace ValleRex
{
    /// <summary>
    /// Logique d'interaction pour UIFightWindow.xaml
    /// </summary>
	public partial class UIFightWindow : UIWindowBase
	{
        /// <summary>
        /// Data for one fight. A and B hold one comma-separated entry per participant of each side,
        /// with at least eight fields in the order noted in UIWindowBase_Loaded; an entry with
        /// fewer fields throws when the window loads. D is the duration in whole seconds.
        /// </summary>
        public class FightStatsGlobal
        {
            public string ID;
            public List<string> A { set; get; }
            public List<string> B { set; get; }
            public long D { set; get; }
        }

        /// <summary>
        /// Read when the window loads; if it is null the grid stays empty and the height is left
        /// unchanged.
        /// </summary>
        public static FightStatsGlobal Fight;

        public NumberFormatInfo NFI;

        public override string UIName { get { return "Fight Window"; } }
		public override string UIVersion { get { return "1.0.1"; } }
		public override string UIFilename { get { return "ui_fightwindow.xaml"; } }
        public override bool UIClickThrough { get { return false; } }

        Style GridAlbion;
        Style GridMidgard;
        Style GridHibernia;

        Style GridAlbion2;
        Style GridMidgard2;
        Style GridHibernia2;
        
        Style GridBorder0;
        Style GridBorder1;

        Style TextBlockName;
        Style TextBlockClass;
        Style TextBlockDamageDone;
        Style TextBlockDamageReceived;
        Style TextBlockHealingDone;
        Style TextBlockHealingReceived;
        Style TextBlockCC;

        /// <summary>
        /// Maps a grid row to the cell grids placed in it, so a whole row can be repainted on
        /// hover. Row 0 is the header and never gets an entry from the participant loops.
        /// </summary>
        public Dictionary<int, List<Grid>> Rows = new Dictionary<int, List<Grid>>();
        /// <summary>
        /// The background each row had when it was first filled, restored when the hover leaves it.
        /// One brush per row is enough because every cell of a row gets the same GridStyle.
        /// </summary>
        public Dictionary<int, Brush> RowsBrush = new Dictionary<int, Brush>();

        /// <summary>
        /// MouseMove only highlights while this is true, between MouseEnter and MouseLeave of
        /// GridMain. LastRowHover is -1 when no row is highlighted.
        /// </summary>
        public bool IsInGridMain = false;
        public int LastRowHover = -1;

        public UIFightWindow()
		{}

        /// <summary>
        /// FindResource throws if any of these keys is missing from the resources.
        /// </summary>
        public override void OnInitialize()
        {
            InitializeComponent();

            ApplyXaml();
            
            TextBlockName = (Style)FindResource("TextBlockName");
            TextBlockClass = (Style)FindResource("TextBlockClass");
            TextBlockDamageDone = (Style)FindResource("TextBlockDamageDone");
            TextBlockDamageReceived = (Style)FindResource("TextBlockDamageReceived");
            TextBlockHealingDone = (Style)FindResource("TextBlockHealingDone");
            TextBlockHealingReceived = (Style)FindResource("TextBlockHealingReceived");
            TextBlockCC = (Style)FindResource("TextBlockCC");

            GridAlbion = (Style)FindResource("GridAlbion");
            GridMidgard = (Style)FindResource("GridMidgard");
            GridHibernia = (Style)FindResource("GridHibernia");

            GridAlbion2 = (Style)FindResource("GridAlbion2");
            GridMidgard2 = (Style)FindResource("GridMidgard2");
            GridHibernia2 = (Style)FindResource("GridHibernia2");

            GridBorder0 = (Style)FindResource("GridBorder0");
            GridBorder1 = (Style)FindResource("GridBorder1");
        }

        public override void OnReady()
        {
        }


        protected override void UIWindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            base.UIWindowBase_Loaded(sender, e);

            // A new CultureInfo gives a writable NumberFormat, while the current culture's own one
            // may be read-only. With these settings "N" turns 1234567 into "1 234 567".
            NFI = (new CultureInfo(CultureInfo.CurrentCulture.Name)).NumberFormat;
            NFI.NumberDecimalDigits = 0;
            NFI.NumberGroupSeparator = " ";
            NFI.NumberGroupSizes = new int[] { 3 };

            if (Fight != null)
            {
                // D is in seconds and FormatDuration takes milliseconds, so 75 becomes "1 min 15
                // secs".
                TextBlockFightDuration.Text = "Fight Duration:  " + FormatDuration(Fight.D * 1000);

                // Both sides go into the same lists, so medals rank each figure across all
                // participants, not per side. A field that is not an integer is left out of the
                // ranking.
                List<int> VDamageDone = new List<int>();
                List<int> VDamageReceived = new List<int>();
                List<int> VHealingDone = new List<int>();
                List<int> VHealingReceived = new List<int>();
                List<int> VCC = new List<int>();

                foreach (var entry in Fight.A)
                {
                    string[] fields = entry.Split(',');
                    int value;
                    //0     1           2       3           4           5           6           7
                    //Name  ClassName   Race    Damage      Damaged     Heal        Healed      Cc
                    if (int.TryParse(fields[3], out value))
                        VDamageDone.Add(value);
                    if (int.TryParse(fields[4], out value))
                        VDamageReceived.Add(value);
                    if (int.TryParse(fields[5], out value))
                        VHealingDone.Add(value);
                    if (int.TryParse(fields[6], out value))
                        VHealingReceived.Add(value);
                    if (int.TryParse(fields[7], out value))
                        VCC.Add(value);
                }
                
                foreach (var entry in Fight.B)
                {
                    string[] fields = entry.Split(',');
                    int value;
                    //0     1           2       3           4           5           6           7
                    //Name  ClassName   Race    Damage      Damaged     Heal        Healed      Cc
                    if (int.TryParse(fields[3], out value))
                        VDamageDone.Add(value);
                    if (int.TryParse(fields[4], out value))
                        VDamageReceived.Add(value);
                    if (int.TryParse(fields[5], out value))
                        VHealingDone.Add(value);
                    if (int.TryParse(fields[6], out value))
                        VHealingReceived.Add(value);
                    if (int.TryParse(fields[7], out value))
                        VCC.Add(value);
                }

                // Sorted descending, so index 0 is the best value; FormatValue compares against
                // the first three. Equal values stay as separate entries: for 500, 500, 300 both
                // 500s get gold, 300 gets bronze and nobody gets silver.
                VDamageDone.Sort((int a, int b) => { return b.CompareTo(a); });
                VDamageReceived.Sort((int a, int b) => { return b.CompareTo(a); });
                VHealingDone.Sort((int a, int b) => { return b.CompareTo(a); });
                VHealingReceived.Sort((int a, int b) => { return b.CompareTo(a); });
                VCC.Sort((int a, int b) => { return b.CompareTo(a); });

                // count is the grid row of the next participant. It keeps running from side A into
                // side B, so row 0 stays the header and the odd/even striping continues across
                // both sides. ii is the index within the current side.
                int count = 1;
                int ii = 0;
                foreach (var entry in Fight.A)
                {
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(1, GridUnitType.Star);
                    // Every added row has the same star height, so inserting at 1 rather than
                    // appending does not affect placement; cells are placed by Grid.SetRow.
                    GridMain.RowDefinitions.Insert(1, row);

                    string[] fields = entry.Split(',');

                    Style GridStyle = null;
                    int realm;
                    // A race that does not parse, or that RaceToRealm maps to 0, leaves GridStyle
                    // null, so the cells get no realm background. Odd rows use the ...2 styles and
                    // even rows the plain ones.
                    if (int.TryParse(fields[2], out realm))
                    {
                        switch(RaceToRealm(realm))
                        {
                            case 1: GridStyle = count % 2 == 0 ? GridAlbion : GridAlbion2; break;
                            case 2: GridStyle = count % 2 == 0 ? GridMidgard : GridMidgard2; break;
                            case 3: GridStyle = count % 2 == 0 ? GridHibernia : GridHibernia2; break;
                        }
                    }

                    // The last participant of a side gets no GridBorder1 under these cells;
                    // AddMiddleBorder puts GridBorder0 on that row instead, marking the end of the
                    // side.
                    bool has_children = ii < Fight.A.Count - 1;
                    AddBlock(0, count, fields[0], TextBlockName, GridStyle);
                    // int.Parse throws on a non-numeric class id, and an unknown id shows as an
                    // empty name.
                    AddBlock(1, count, GetClassName(int.Parse(fields[1])), TextBlockClass, GridStyle, has_children);
                    
                    int medal;
                    // Each figure takes an even column and its medal the Auto column to its right,
                    // matching the twelve columns in the XAML. The text style passed to AddMedal
                    // only matters when no medal is shown.
                    AddBlock(2, count, FormatValue(fields[3], VDamageDone, out medal), TextBlockDamageDone, GridStyle, has_children);
                    AddMedal(3, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(4, count, FormatValue(fields[4], VDamageReceived, out medal), TextBlockDamageReceived, GridStyle, has_children);
                    AddMedal(5, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(6, count, FormatValue(fields[5], VHealingDone, out medal), TextBlockHealingDone, GridStyle, has_children);
                    AddMedal(7, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(8, count, FormatValue(fields[6], VHealingReceived, out medal), TextBlockHealingReceived, GridStyle, has_children);
                    AddMedal(9, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(10, count, FormatValue(fields[7], VCC, out medal), TextBlockCC, GridStyle, has_children);
                    AddMedal(11, count, TextBlockDamageDone, GridStyle, has_children, 1, medal, true);

                    count += 1;
                    ii += 1;
                }
                
                if (count > 0)
                    AddMiddleBorder(count - 1);


                ii = 0;
                foreach (var entry in Fight.B)
                {
                    RowDefinition row = new RowDefinition();
                    row.Height = new GridLength(1, GridUnitType.Star);
                    GridMain.RowDefinitions.Insert(1, row);

                    string[] fields = entry.Split(',');

                    Style GridStyle = null;
                    int realm;
                    if (int.TryParse(fields[2], out realm))
                    {
                        switch (RaceToRealm(realm))
                        {
                            case 1: GridStyle = count % 2 == 0 ? GridAlbion : GridAlbion2; break;
                            case 2: GridStyle = count % 2 == 0 ? GridMidgard : GridMidgard2; break;
                            case 3: GridStyle = count % 2 == 0 ? GridHibernia : GridHibernia2; break;
                        }
                    }
                    
                    bool has_children = ii < Fight.B.Count - 1;
                    AddBlock(0, count, fields[0], TextBlockName, GridStyle);
                    AddBlock(1, count, GetClassName(int.Parse(fields[1])), TextBlockClass, GridStyle, has_children);
                    
                    int medal;
                    AddBlock(2, count, FormatValue(fields[3], VDamageDone, out medal), TextBlockDamageDone, GridStyle, has_children);
                    AddMedal(3, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(4, count, FormatValue(fields[4], VDamageReceived, out medal), TextBlockDamageReceived, GridStyle, has_children);
                    AddMedal(5, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(6, count, FormatValue(fields[5], VHealingDone, out medal), TextBlockHealingDone, GridStyle, has_children);
                    AddMedal(7, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(8, count, FormatValue(fields[6], VHealingReceived, out medal), TextBlockHealingReceived, GridStyle, has_children);
                    AddMedal(9, count, TextBlockDamageDone, GridStyle, has_children, 1, medal);
                    AddBlock(10, count, FormatValue(fields[7], VCC, out medal), TextBlockCC, GridStyle, has_children);
                    AddMedal(11, count, TextBlockDamageDone, GridStyle, has_children, 1, medal, true);

                    count += 1;
                    ii += 1;
                }

                if (count > 0)
                    AddMiddleBorder(count - 1);

                // count ends one past the last participant row. With 5 participants per side it
                // ends at 11, giving 46 + 11 × 44 = 530; this goes through _matrixToDevice and its
                // Y becomes the height.
                Point point = _matrixToDevice.Transform(new Point(Width, 46 + (count * 44)));
                Height = point.Y;


                // Done only when the game process is known. The game window rectangle is read into
                // MainWindow.GameRect before MoveToGameRect runs.
                if (GameDll.Proc != null)
                {
                    ValleRex.WinAPI.GetWindowRect(GameDll.Proc.MainWindowHandle, ref MainWindow.GameRect);
                    MoveToGameRect();
                }
            }
        }
     

        /// <summary>
        /// Puts a gold, silver or bronze image for medal 1, 2 or 3 in its own cell; any other
        /// non-zero value also shows gold. Medal 0 falls back to an empty text cell, so the row
        /// still gets a cell, background and border in that column.
        /// </summary>
        public void AddMedal(int col, int row, Style textstyle, Style gridstyle, bool bottom_border, int span, int medal, bool last = false)
        {
            if (medal == 0)
            {
                AddBlock(col, row, "", textstyle, gridstyle, bottom_border);

            }
            else
            { 
                string medal_path = "medal_gold.png";
                switch (medal)
                {
                    case 1: medal_path = "medal_gold.png"; break;
                    case 2: medal_path = "medal_silver.png"; break;
                    case 3: medal_path = "medal_bronze.png"; break;
                }

                Grid grid = new Grid() { Style = gridstyle };
                Grid.SetColumn(grid, col);
                Grid.SetRow(grid, row);
                Grid.SetColumnSpan(grid, span);

                Image image = new Image()
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/Resources/" + medal_path)),
                    Width = 28,
                    Height = 28,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                // Only the last column's medal is pulled 13 in from the right edge.
                if (last)
                    image.Margin = new Thickness(0, 0, 13, 0);

                // The hover handler maps an Image source to its parent Grid to find the row.
                image.MouseMove += GridMain_MouseMove;

                grid.Children.Add(image);
                GridMain.Children.Add(grid);

                if (bottom_border)
                {
                    Border border = new Border() { Style = GridBorder1 };
                    Grid.SetRow(border, row);
                    GridMain.Children.Add(border);
                }

                // Registered like AddBlock's cells, so the medal cell is repainted with its row.
                // The first cell added to a row decides that row's restore brush.
                if (!Rows.ContainsKey(row))
                {
                    Rows.Add(row, new List<Grid>());
                }
                Rows[row].Add(grid);

                if (!RowsBrush.ContainsKey(row))
                {
                    RowsBrush.Add(row, grid.Background);
                }
            }
        }
        
        /// <summary>
        /// Returns the display text. medal is set to 1 to 3 when the number equals one of the first
        /// three entries of maxvalues, which must be sorted descending, and to 0 otherwise. Empty
        /// input gives "-", and non-integer text is shown unchanged; neither gets a medal.
        /// </summary>
        public string FormatValue(string value, List<int> maxvalues, out int medal)
        {
            medal = 0;
            if (string.IsNullOrEmpty(value))
                return "-";

            int number;
            if (int.TryParse(value, out number))
            {
                if (maxvalues.Count >= 1 && maxvalues[0] == number)
                    medal = 1;
                else if (maxvalues.Count >= 2 && maxvalues[1] == number)
                    medal = 2;
                else if (maxvalues.Count >= 3 && maxvalues[2] == number)
                    medal = 3;

                return number.ToString("N", NFI);
            }
            else
                return value;
        }
        
        /// <summary>
        /// Each block is one Grid cell holding a TextBlock. bottom_border defaults to true, so the
        /// name column, which passes no flag, always gets a GridBorder1.
        /// </summary>
        public void AddBlock(int col, int row, string value, Style textstyle, Style gridstyle, bool bottom_border = true)
        {
            Grid grid = new Grid() { Style = gridstyle };
            Grid.SetColumn(grid, col);
            Grid.SetRow(grid, row);

            TextBlock textblock = new TextBlock() { Style = textstyle, Text = value };
            textblock.MouseMove += GridMain_MouseMove;

            grid.Children.Add(textblock);
            GridMain.Children.Add(grid);
            
            if (bottom_border)
            {
                Border border = new Border() { Style = GridBorder1 };
                Grid.SetRow(border, row);
                GridMain.Children.Add(border);
            }


            if (!Rows.ContainsKey(row))
            {
                Rows.Add(row, new List<Grid>());
            }
            Rows[row].Add(grid);

            if (!RowsBrush.ContainsKey(row))
            {
                RowsBrush.Add(row, grid.Background);
            }
        }
        
        /// <summary>
        /// Marks the last row of a side.
        /// </summary>
        public void AddMiddleBorder(int row)
        {
            Border border = new Border() { Style = GridBorder0 };
            Grid.SetRow(border, row);
            GridMain.Children.Add(border);
        }

        private void GridQBindsClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UIWindowBase.Active<UIFightWindow>(false);
        }
        
        /// <summary>
        /// Children[1] is the second Image of the close button, hidden in the XAML and shown only
        /// while hovered. The empty catch ignores a sender without that layout.
        /// </summary>
        private void ButtonIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                ((((sender as Grid).Children[1]) as Image)).Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void ButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                ((((sender as Grid).Children[1]) as Image)).Visibility = Visibility.Hidden;
            }
            catch { }
        }

        /// <summary>
        /// Image and TextBlock sources are mapped to their parent cell so Grid.GetRow gives the
        /// participant row. A row not in Rows, such as the header, still clears the old highlight
        /// but does not move LastRowHover.
        /// </summary>
        private void GridMain_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsInGridMain)
            {
                UIElement e_source = (UIElement)e.Source;

                if (e_source is TextBlock)
                    e_source = ((TextBlock)e_source).Parent as Grid;
                else if (e_source is Image)
                    e_source = ((Image)e_source).Parent as Grid;

                int row = Grid.GetRow(e_source);

                if (LastRowHover != -1 && row != LastRowHover)
                {
                    if(Rows.TryGetValue(LastRowHover, out var row_norm))
                    {
                        if (RowsBrush.TryGetValue(LastRowHover, out var bg))
                        {
                            foreach (var grid in row_norm)
                            {
                                grid.Background = bg;
                            }
                        }
                    }
                }
                
                if(Rows.TryGetValue(row, out var row_hover))
                {
                    foreach (var grid in row_hover)
                    {
                        // An alpha of 0x20 is 32 of 255, a faint white. It replaces the row brush,
                        // and RowsBrush keeps the original for restoring.
                        grid.Background = new SolidColorBrush(Color.FromArgb(0x20, 0xff, 0xff, 0xff));
                    }
                    LastRowHover = row;
                }
            }
        }

        private void GridMain_MouseEnter(object sender, MouseEventArgs e)
        {
            IsInGridMain = true;
        }

        private void GridMain_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the grid restores the highlighted row and resets LastRowHover to -1, so the
            // next entry starts with nothing highlighted.
            IsInGridMain = false;

            if (LastRowHover != -1)
            {
                if (Rows.TryGetValue(LastRowHover, out var row_norm))
                {
                    if (RowsBrush.TryGetValue(LastRowHover, out var bg))
                    {
                        foreach (var grid in row_norm)
                        {
                            grid.Background = bg;
                        }
                    }
                }
                LastRowHover = -1;
            }
        }

        private void TextBlockFightDuration_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(Fight != null)
            {
                // Process.Start opens the link with its default handler. It runs off the UI thread
                // and any failure is ignored. The window closes whether or not Fight is set.
                Task.Run(() =>
                {
                    try
                    {
                        Process.Start("https://fightstats.example/fights?id=" + Fight.ID);
                    }
                    catch { }
                });
            }
            UIWindowBase.Active<UIFightWindow>(false);
        }

        /// <summary>
        /// Unknown ids give an empty string. 60, 61 and 62 all give the same name, one in each of
        /// the three blocks.
        /// </summary>
        public static string GetClassName(int id)
        {
            switch (id)
            {
                case 2: return "Armsman";
                case 13: return "Cabalist";
                case 6: return "Cleric";
                case 10: return "Friar";
                case 33: return "Heretic";
                case 9: return "Infiltrator";
                case 11: return "Mercenary";
                case 4: return "Minstrel";
                case 12: return "Necromancer";
                case 1: return "Paladin";
                case 19: return "Reaver";
                case 3: return "Scout";
                case 8: return "Sorcerer";
                case 5: return "Theurgist";
                case 7: return "Wizard";
                case 60: return "Mauler";

                case 31: return "Berserker";
                case 30: return "Bonedancer";
                case 26: return "Healer";
                case 25: return "Hunter";
                case 29: return "Runemaster";
                case 32: return "Savage";
                case 23: return "Shadowblade";
                case 28: return "Shaman";
                case 24: return "Skald";
                case 27: return "Spiritmaster";
                case 21: return "Thane";
                case 34: return "Valkyrie";
                case 59: return "Warlock";
                case 22: return "Warrior";
                case 61: return "Mauler";

                case 55: return "Animist";
                case 39: return "Bainshee";
                case 48: return "Bard";
                case 43: return "Blademaster";
                case 45: return "Champion";
                case 47: return "Druid";
                case 40: return "Eldritch";
                case 41: return "Enchanter";
                case 44: return "Hero";
                case 42: return "Mentalist";
                case 49: return "Nightshade";
                case 50: return "Ranger";
                case 56: return "Valewalker";
                case 58: return "Vampiir";
                case 46: return "Warden";
                case 62: return "Mauler";
                default: return "";
            }
        }

        /// <summary>
        /// The result picks the row style: 1 Albion, 2 Midgard, 3 Hibernia. Any other race gives 0
        /// and leaves the row unstyled.
        /// </summary>
        public static int RaceToRealm(int race)
        {
            switch (race)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 13:
                case 16:
                case 19:
                    return 1;
                case 5:
                case 6:
                case 7:
                case 8:
                case 14:
                case 17:
                case 20:
                    return 2;
                case 9:
                case 10:
                case 11:
                case 12:
                case 15:
                case 18:
                case 21:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// For example, 3725000 gives "1 hour, 2 mins 5 secs". has_last counts the non-zero parts
        /// still to come: ", " is used when two follow and " " when one does. Parts under a second
        /// are dropped, only exact zero gives "0 sec", and short_terms only affects minutes and
        /// seconds.
        /// </summary>
        public static string FormatDuration(long milliseconds, bool short_terms = true)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(milliseconds);
            if (t == TimeSpan.Zero)
                return "0 " + (short_terms ? "sec" : "second");
            StringBuilder sb = new StringBuilder();
            int has_last = (t.Hours > 0 ? 1:0)+(t.Minutes>0 ? 1 : 0) + (t.Seconds > 0 ? 1 : 0);
            if (t.Days > 0)
            {
                sb.AppendFormat("{0} day{1}", t.Days, t.Days > 1 ? "s" : String.Empty);
                if (has_last >= 2) sb.Append(", "); else if (has_last >= 1) sb.Append(" ");
            }
            has_last = (t.Minutes > 0 ? 1 : 0) + (t.Seconds > 0 ? 1 : 0);
            if (t.Hours > 0)
            {
                sb.AppendFormat("{0} hour{1}", t.Hours, t.Hours > 1 ? "s" : String.Empty);
                if (has_last >= 2) sb.Append(", "); else if (has_last >= 1) sb.Append(" ");
            }
            has_last = (t.Seconds > 0 ? 1 : 0);
            if (t.Minutes > 0)
            {
                sb.AppendFormat("{0} {1}{2}", t.Minutes, short_terms ? "min" : "minute", t.Minutes > 1 ? "s" : String.Empty);
                if (has_last >= 1) sb.Append(" ");
            }
            if (t.Seconds > 0)
            {
                sb.AppendFormat("{0} {1}{2}", t.Seconds, short_terms ? "sec" : "second", t.Seconds > 1 ? "s" : String.Empty);
            }
            return sb.ToString();
        }

    }
}
