/*
 * Runs a desktop annotation layer. A transparent, topmost window covers the whole virtual screen
 * and hosts an InkCanvas, and a separate floating toolbar window switches between tools. The
 * toolbar is built from the tool list in reglette.json and rebuilt whenever Configure applies new
 * settings. Each tool button calls SetMode, which sets the canvas editing mode, the drawing
 * attributes and whether the overlay lets clicks through. Pen, highlighter, eraser and select are
 * handled by the InkCanvas itself, while figure and hand modes are driven by the Down, Move and Up
 * mouse handlers, which preview shapes as temporary strokes. Every finished change goes through
 * Snapshot into a bounded history of serialized scenes that Undo and Redo restore through Apply,
 * and palette choices are sent back to the owning board by SavePalette.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using DrawingIcon = System.Drawing.Icon;
using WinForms = System.Windows.Forms;

namespace ObtaNex
{
    /// <summary>
    /// Owns the overlay, toolbar, launcher and tray icon, and closes them together in Dispose; the
    /// menus and the launcher call back into the owning board.
    /// </summary>
    internal class Desktop : IDisposable
    {
        /// <summary>
        /// Lower bound for pen and highlighter widths, applied by Clamp, ReadSizes and the size
        /// editor.
        /// </summary>
        const double MinInkWidth = 0.1;
        /// <summary>
        /// Shared palette colours: the lavender fill and border mark the selected or hovered tool,
        /// and the others frame popups and draw size previews.
        /// </summary>
        static readonly Brush PaletteActive = new SolidColorBrush(Color.FromRgb(238, 236, 255));
        static readonly Brush PaletteActiveBorder = new SolidColorBrush(Color.FromRgb(201, 195, 255));
        static readonly Brush PaletteBorder = new SolidColorBrush(Color.FromRgb(217, 222, 234));
        static readonly Brush PaletteBackground = new SolidColorBrush(Color.FromRgb(248, 249, 252));
        static readonly Brush PaletteInk = new SolidColorBrush(Color.FromRgb(38, 50, 71));
        /// <summary>
        /// French culture formats sizes and axis numbers, so 1.5 is shown as 1,5.
        /// </summary>
        static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// Built once by CreateToolTemplate and shared by every toolbar button.
        /// </summary>
        static readonly ControlTemplate ToolTemplate = CreateToolTemplate();
        /// <summary>
        /// Icon bitmaps keyed by icon name, filled on demand by ToolSource and shared across
        /// instances.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> ToolImages = new Dictionary<string, BitmapImage>();

        BoardWindow board;
        Window overlay, toolbar, launcher;
        InkCanvas ink;
        StackPanel tools;
        WinForms.NotifyIcon tray;
        /// <summary>
        /// Each entry is a triple of key, icon name and label, read from reglette.json at
        /// construction; AddSharedPaletteTools turns the entries into buttons in this order.
        /// </summary>
        string[][] paletteTools = new JavaScriptSerializer().Deserialize<string[][]>(
            File.ReadAllText(System.IO.Path.Combine(Program.Root, "icones", "reglette.json")));
        /// <summary>
        /// Figure catalogue read from formes.json; AddFigureButton splits it by IsSolid, and
        /// PreviewFigure draws each figure's Solid and Hidden path data.
        /// </summary>
        DesktopFigure[] figures = new JavaScriptSerializer().Deserialize<DesktopFigure[]>(
            File.ReadAllText(System.IO.Path.Combine(Program.Root, "icones", "formes.json")));
        /// <summary>
        /// Current tool key. Besides the ink modes it can be mouse, hand, select or a figure key,
        /// and mouse makes the overlay click-through.
        /// </summary>
        string mode = "mouse";
        string color = "#263247";
        double width = 3;
        double markerWidth = 18;
        double eraser = 22;
        /// <summary>
        /// Stack of serialized canvas states. historyIndex points at the state currently shown and
        /// stays -1 only until the constructor's first Snapshot.
        /// </summary>
        List<Scene> history = new List<Scene>();
        int historyIndex = -1;
        bool horizontal = false;
        /// <summary>
        /// Set by Apply so that restoring a scene is not recorded as a new history step.
        /// </summary>
        bool suspended = false;
        /// <summary>
        /// start is the drag origin and is moved along with each hand step; last is the most recent
        /// pointer position and is also used to place new text.
        /// </summary>
        Point start, last;
        bool dragging = false;
        /// <summary>
        /// Tool buttons keyed by mode so SetMode can repaint the selected one; cleared whenever the
        /// toolbar is rebuilt.
        /// </summary>
        Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        Popup quickPalette;
        Border colorSwatch;
        DesktopFigure figure;
        /// <summary>
        /// Strokes added for the figure being dragged, kept apart so the next preview or a
        /// cancelled drag can remove them from the canvas.
        /// </summary>
        readonly StrokeCollection figurePreview = new StrokeCollection();
        readonly List<TextBlock> axisLabels = new List<TextBlock>();
        /// <summary>
        /// Four quick colours; Configure replaces entries one by one, and only with valid hex
        /// values.
        /// </summary>
        string[] colors = new[] { "#263247", "#ef4444", "#2563eb", "#16a34a" };
        /// <summary>
        /// Three quick presets per tool, edited in place by EditSizes and matched by index to the
        /// three SizePreview glyphs.
        /// </summary>
        double[] penSizes = { 1.5, 3, 8 };
        double[] markerSizes = { 8, 18, 32 };
        double[] eraserSizes = { 10, 22, 64 };

        static double Clamp(double value, double min, double max)
        {
            // Non-finite input falls back to the minimum: Clamp(NaN, 5, 150) gives 5, and
            // Clamp(200, 5, 150) gives 150.
            return double.IsNaN(value) || double.IsInfinity(value) ? min : Math.Max(min, Math.Min(max, value));
        }

        static void ReadSizes(Dictionary<string, object> data, string key,
            double[] sizes, double min, double max)
        {
            object value;
            // The presets stay unchanged when the key is missing, the value is not a sequence, or
            // its length differs from the array's, so a partial list never mixes with the old
            // values.
            if (!data.TryGetValue(key, out value)) return;
            var values = value as IEnumerable;
            if (values == null) return;
            var numbers = values.Cast<object>().ToArray();
            if (numbers.Length != sizes.Length) return;
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Clamp(Convert.ToDouble(numbers[i]), min, max);
        }

        public void Configure(Dictionary<string,object> data)
        {
            // Each setting is optional and checked on its own; an invalid colour is ignored rather
            // than rejected.
            if (data.ContainsKey("color") && ValidColor(Convert.ToString(data["color"]))) color = Convert.ToString(data["color"]);
            if (data.ContainsKey("width")) width = Clamp(Convert.ToDouble(data["width"]), MinInkWidth, 50);
            if (data.ContainsKey("markerWidth")) markerWidth = Clamp(Convert.ToDouble(data["markerWidth"]), MinInkWidth, 80);
            if (data.ContainsKey("eraser")) eraser = Clamp(Convert.ToDouble(data["eraser"]), 5, 150);
            ReadSizes(data, "penSizes", penSizes, MinInkWidth, 50);
            ReadSizes(data, "markerSizes", markerSizes, MinInkWidth, 80);
            ReadSizes(data, "eraserSizes", eraserSizes, 5, 150);
            // Any orientation value other than horizontal selects the vertical layout.
            if (data.ContainsKey("orientation")) horizontal = Convert.ToString(data["orientation"]) == "horizontal";
            if (data.ContainsKey("colors"))
            {
                var values=(data["colors"] as IEnumerable)?.Cast<object>().ToArray();
                // The colour list is used only when it has exactly four items, and an invalid item
                // keeps the previous colour at that position.
                if(values!=null && values.Length==4)
                    for(int i=0;i<4;i++)
                        if (ValidColor(Convert.ToString(values[i]))) colors[i] = Convert.ToString(values[i]);
            }
            // The toolbar is rebuilt because orientation, colours and presets are built into its
            // buttons; SetMode then repaints the selection on the new buttons and returns to
            // click-through.
            MakeToolbar();
            SetMode("mouse");
        }

        static bool ValidColor(string value)
        {
            // Accepts only # followed by six hex digits, so #abc and named colours fail; null is
            // treated as an empty string and fails.
            return Regex.IsMatch(value??"","^#[0-9a-fA-F]{6}$");
        }

        public Desktop(BoardWindow owner)
        {
            board=owner;
            // The overlay spans the virtual screen across all monitors, stays on top and is shown
            // without taking focus.
            overlay=new Window{
                Title="Annotations du bureau · ObtaNex", WindowStyle=WindowStyle.None, ResizeMode=ResizeMode.NoResize,
                AllowsTransparency=true, Background=Brushes.Transparent, Topmost=true, ShowInTaskbar=false,
                ShowActivated=false, Left=SystemParameters.VirtualScreenLeft, Top=SystemParameters.VirtualScreenTop,
                Width=SystemParameters.VirtualScreenWidth, Height=SystemParameters.VirtualScreenHeight};
            // The background has an alpha of 1 rather than being fully transparent, which keeps
            // empty areas of the per-pixel transparent window able to receive mouse input while
            // drawing.
            ink=new InkCanvas{Background=new SolidColorBrush(Color.FromArgb(1,0,0,0))};
            overlay.Content=ink;
            // Runs once the window handle exists; it passes the overlay to Native, with
            // click-through matching the mode current at that moment.
            overlay.SourceInitialized+=delegate{ Native.NoActivate(overlay); Native.ClickThrough(overlay, mode=="mouse"); };
            // Every user ink stroke, erase, and move or resize of a selection records a history
            // step.
            ink.StrokeCollected+=delegate{Snapshot();};
            ink.StrokeErased+=delegate{Snapshot();};
            ink.SelectionMoved+=delegate{Snapshot();};
            ink.SelectionResized+=delegate{Snapshot();};
            // Preview handlers run before the InkCanvas handles the event, which lets figure and
            // hand modes claim the mouse.
            ink.PreviewMouseLeftButtonDown+=Down; ink.PreviewMouseMove+=Move; ink.PreviewMouseLeftButtonUp+=Up;
            // Losing capture during a drag discards the unfinished figure.
            ink.LostMouseCapture+=delegate{CancelDrag();};
            MakeToolbar();
            // The tray icon takes the icon of ValledexTableau.exe in the program folder.
            tray=new WinForms.NotifyIcon{Icon=DrawingIcon.ExtractAssociatedIcon(System.IO.Path.Combine(Program.Root,"ValledexTableau.exe")),Text="ObtaNex Tableau",Visible=true};
            var menu=new WinForms.ContextMenuStrip();
            // Menu actions are sent through the windows' dispatchers before they touch WPF
            // objects.
            menu.Items.Add("Tableau",null,delegate{board.Dispatcher.Invoke(board.ReturnToBoard);});
            // Stylet shows the toolbar again and hides the launcher if it was created.
            menu.Items.Add("Stylet",null,delegate{toolbar.Dispatcher.Invoke(delegate{toolbar.Show(); if(launcher!=null)launcher.Hide();});});
            menu.Items.Add("Quitter",null,delegate{board.Dispatcher.Invoke(board.Close);});
            tray.ContextMenuStrip=menu;
            tray.DoubleClick+=delegate{board.Dispatcher.Invoke(board.ReturnToBoard);};
            // Records the starting canvas as the first history entry, which Undo never goes below.
            Snapshot();
        }

        /// <summary>
        /// Parses any string ColorConverter accepts, such as #263247 or the #AARRGGBB form written
        /// by Capture.
        /// </summary>
        Brush BrushFor(string value){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));}

        /// <summary>
        /// The main toolbar frame gets a darker border and a vertical grey gradient; popups get a
        /// plain white frame.
        /// </summary>
        static Border PaletteFrame(UIElement content, double padding, bool main = false)
        {
            return new Border {
                Child = content,
                Padding = new Thickness(padding),
                CornerRadius = new CornerRadius(9),
                BorderBrush = main ? new SolidColorBrush(Color.FromRgb(171, 178, 191)) : PaletteBorder,
                BorderThickness = new Thickness(1),
                Background = main
                    ? new LinearGradientBrush(Color.FromRgb(245, 246, 248), Color.FromRgb(223, 227, 233), 90)
                    : Brushes.White
            };
        }

        static BitmapImage ToolSource(string icon)
        {
            BitmapImage image;
            // Loads icones/<name>.png only on first use; freezing makes the bitmap read-only so
            // one instance can be shared by many Image elements.
            if (!ToolImages.TryGetValue(icon, out image))
            {
                image = new BitmapImage(new Uri(System.IO.Path.Combine(Program.Root, "icones", icon + ".png")));
                image.Freeze();
                ToolImages.Add(icon, image);
            }
            return image;
        }

        static Image ToolImage(string icon)
        {
            return new Image { Width = 25, Height = 25, Source = ToolSource(icon) };
        }

        static ControlTemplate CreateToolTemplate()
        {
            // The template's Border is named Chrome so the hover trigger can target it.
            var border=new FrameworkElementFactory(typeof(Border),"Chrome");
            border.SetValue(Border.CornerRadiusProperty,new CornerRadius(6));
            // Background and border come from the button through template bindings, so
            // PaintToolButton and StyleQuickButton restyle a button by setting its own properties.
            border.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty,new Thickness(1));
            var content=new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
            border.AppendChild(content);
            var template=new ControlTemplate(typeof(Button)){VisualTree=border};
            // Hovering overrides the Chrome background with the active lavender.
            var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
            hover.Setters.Add(new Setter(Border.BackgroundProperty,PaletteActive,"Chrome"));
            template.Triggers.Add(hover);
            return template;
        }

        static Button ToolbarButton(UIElement content,string label,Action action)
        {
            // Buttons are 42 by 40 pixels; StyleQuickButton resizes the ones shown in popups.
            var button=new Button{Content=content,Width=42,Height=40,Template=ToolTemplate,
                Background=Brushes.Transparent,BorderBrush=Brushes.Transparent,
                BorderThickness=new Thickness(1),ToolTip=label};
            // The label serves both as the tooltip and as the accessible name.
            AutomationProperties.SetName(button,label);
            button.Click+=delegate{action();};
            return button;
        }

        Button Tool(string icon, string label, Action action)
        {
            return ToolbarButton(ToolImage(icon), label, action);
        }

        void AddSharedPaletteTools()
        {
            // Keys without a case become plain mode buttons whose mode is the key itself; hand,
            // select, line and axis, which SetMode and the mouse handlers recognise, are reached
            // only this way.
            foreach (var entry in paletteTools)
            {
                var key = entry[0];
                var icon = entry[1];
                var label = entry[2];
                switch (key)
                {
                    case "pen":
                        // Each size tool gets its own preset array and limits, plus a getter and
                        // setter for its matching width field.
                        AddSizeButton(icon, label, penSizes, MinInkWidth, 50, () => width, size => width = size);
                        break;
                    case "eraser":
                        AddSizeButton(icon, label, eraserSizes, 5, 150, () => eraser, size => eraser = size);
                        break;
                    case "highlighter":
                        AddSizeButton(icon, label, markerSizes, MinInkWidth, 80, () => markerWidth, size => markerWidth = size);
                        break;
                    case "color":
                        AddColorButton(label);
                        break;
                    case "pointer":
                        AddModeButton(icon, label, "mouse");
                        break;
                    case "text":
                        AddActionButton(icon, label, AddText);
                        break;
                    case "keyboard":
                        AddActionButton(icon, label, BoardWindow.TryKeyboard);
                        break;
                    case "shapes":
                        // shapes and cube share AddFigureButton and differ only in whether flat or
                        // solid figures are offered.
                        AddFigureButton(key, icon, label, false);
                        break;
                    case "cube":
                        AddFigureButton(key, icon, label, true);
                        break;
                    default:
                        AddModeButton(icon, label, key);
                        break;
                }
            }
        }

        void AddColorButton(string label)
        {
            // The swatch is kept so SetMode can recolour it after the colour changes.
            colorSwatch=Swatch(color,true);
            // The button is created with an empty action and the handler is added afterwards,
            // because the handler needs the button itself as the popup anchor.
            var button=ToolbarButton(colorSwatch,label,delegate{});
            button.Click+=delegate{OpenColorPalette(button);};
            tools.Children.Add(button);
        }

        void AddModeButton(string icon,string label,string mode)
        {
            // The icon name is stored in Tag so PaintToolButton can swap in its -actif variant.
            var button=AddActionButton(icon,label,delegate{SetMode(mode);});
            button.Tag=icon;
            buttons[mode]=button;
        }

        /// <summary>
        /// A selected button gets a white fill, a purple border and the icon name with -actif
        /// appended; an unselected one returns to its base icon.
        /// </summary>
        static void PaintToolButton(Button button,bool selected)
        {
            button.Background=selected?Brushes.White:Brushes.Transparent;
            button.BorderBrush=selected?new SolidColorBrush(Color.FromRgb(168,158,227)):Brushes.Transparent;
            ((Image)button.Content).Source=ToolSource((string)button.Tag+(selected?"-actif":""));
        }

        Button AddActionButton(string icon,string label,Action action)
        {
            // Any open popup closes before the action runs.
            var button=Tool(icon,label,delegate{CloseQuickPalette();action();});
            tools.Children.Add(button);
            return button;
        }

        void AddSizeButton(string tool,string label,double[] presets,double min,double max,Func<double> current,Action<double> set)
        {
            // For size tools the icon name doubles as the mode key, so SetMode(tool) selects the
            // tool behind the button.
            var button=Tool(tool,label+" · Tailles rapides",delegate{});
            button.Tag=tool;
            button.Click+=delegate{
                // A click selects the tool first and then opens its size popup; a second click on
                // the same button closes it again through OpenQuickPalette.
                SetMode(tool);
                var row=new StackPanel{Orientation=Orientation.Horizontal};
                for(int i=0;i<presets.Length;i++)
                {
                    // Copied into a variable declared inside the loop, so each choice captures its
                    // own size rather than the shared loop counter.
                    double size=presets[i];
                    var choice=ToolbarButton(SizePreview(tool,i),label+" · "+FormatSize(size)+" px",delegate{
                        CloseQuickPalette();set(size);SetMode(tool);SavePalette();});
                    // A preset is highlighted only when it equals the current width exactly.
                    StyleQuickButton(choice,size==current(),44);
                    row.Children.Add(choice);
                }
                var more=Tool("plus","Autres tailles · "+label,delegate{
                    CloseQuickPalette();
                    // Tool and palette are saved only when the size dialog was confirmed.
                    if(EditSizes(label,current(),presets,min,max,set)){SetMode(tool);SavePalette();}
                });
                StyleQuickButton(more,false,40);
                row.Children.Add(more);
                OpenQuickPalette(button,row);
            };
            buttons[tool]=button;
            tools.Children.Add(button);
        }

        /// <summary>
        /// Preview glyphs have fixed sizes indexed 0 to 2 and do not scale with the actual presets:
        /// dots of 6, 12 and 20 for the eraser, bars 4, 8 and 13 high for the highlighter, and 2, 4
        /// and 8 otherwise.
        /// </summary>
        static UIElement SizePreview(string tool,int index)
        {
            if(tool=="eraser")
            {
                var diameters=new double[]{6,12,20};
                return new Ellipse{Width=diameters[index],Height=diameters[index],Fill=PaletteInk};
            }
            var heights=tool=="highlighter"?new double[]{4,8,13}:new double[]{2,4,8};
            return new Border{Width=25,Height=heights[index],CornerRadius=new CornerRadius(6),Background=PaletteInk};
        }

        /// <summary>
        /// Round swatches show the current colour on the toolbar; square ones fill the colour
        /// popup.
        /// </summary>
        Border Swatch(string value,bool round=true)
        {
            return new Border{Width=22,Height=22,CornerRadius=new CornerRadius(round?11:3),Background=BrushFor(value),
                BorderBrush=PaletteBorder,BorderThickness=new Thickness(1)};
        }

        void OpenColorPalette(Button source)
        {
            var row=new StackPanel{Orientation=Orientation.Horizontal};
            for(int i=0;i<colors.Length;i++)
            {
                string value=colors[i];
                var choice=ToolbarButton(Swatch(value,false),"Couleur "+(i+1),delegate{ChooseColor(value);});
                // The comparison ignores case because custom colours are written in lowercase
                // while configured ones may use uppercase.
                StyleQuickButton(choice,string.Equals(color,value,StringComparison.OrdinalIgnoreCase),44);
                row.Children.Add(choice);
            }
            var more=Tool("plus","Autre couleur…",ChooseCustomColor);
            StyleQuickButton(more,false,40);
            row.Children.Add(more);
            OpenQuickPalette(source,row);
        }

        /// <summary>
        /// Only the selected state is painted; unselected buttons keep the transparent look from
        /// ToolbarButton.
        /// </summary>
        static void StyleQuickButton(Button button,bool selected,double width=44)
        {
            button.Width=width;
            button.Height=44;
            button.Margin=new Thickness(2,0,2,0);
            if(selected)
            {
                button.Background=PaletteActive;
                button.BorderBrush=PaletteActiveBorder;
            }
        }

        void ChooseColor(string value)
        {
            CloseQuickPalette();
            color=value;
            // Picking a colour keeps highlighter and figure modes, and switches any other mode,
            // mouse and eraser included, to the pen so the colour can be used at once.
            SetMode(mode=="highlighter"||DrawsFigure?mode:"pen");
            SavePalette();
        }

        void ChooseCustomColor()
        {
            CloseQuickPalette();
            // The dialog starts from the current colour; cancelling leaves everything unchanged.
            using(var dialog=new WinForms.ColorDialog{FullOpen=true,Color=System.Drawing.ColorTranslator.FromHtml(color)})
            {
                // DialogOwner hands the toolbar's window handle to the WinForms dialog as its
                // owner.
                if(dialog.ShowDialog(new DialogOwner(toolbar))!=WinForms.DialogResult.OK)return;
                // Formats the chosen colour as lowercase #rrggbb, so R=239 G=68 B=68 becomes
                // #ef4444, which passes ValidColor.
                ChooseColor(string.Format("#{0:x2}{1:x2}{2:x2}",dialog.Color.R,dialog.Color.G,dialog.Color.B));
            }
        }

        void OpenQuickPalette(Button source,UIElement row)
        {
            // Reopening for the button whose popup is already open acts as a toggle and only
            // closes it.
            bool toggled=quickPalette!=null&&quickPalette.IsOpen&&quickPalette.PlacementTarget==source;
            CloseQuickPalette();
            if(toggled)return;
            // The popup opens below the button on a horizontal toolbar and to its right on a
            // vertical one, and it closes itself on a click outside.
            quickPalette=new Popup{PlacementTarget=source,Placement=horizontal?PlacementMode.Bottom:PlacementMode.Right,
                AllowsTransparency=true,StaysOpen=false,Child=PaletteFrame(row,6),IsOpen=true};
        }

        void CloseQuickPalette()
        {
            // Does nothing when no popup is open, so callers can invoke it without checking.
            if(quickPalette==null)return;
            quickPalette.IsOpen=false;
            quickPalette=null;
        }

        static string FormatSize(double size)
        {
            // Up to two decimals with a comma, so 1.5 gives 1,5 and 18 gives 18.
            return size.ToString("0.##",French);
        }

        /// <summary>
        /// Shows a modal editor for the current size plus the presets. It returns true only when
        /// Apply has validated every field; in that case it calls set with the first value and
        /// overwrites presets in place.
        /// </summary>
        bool EditSizes(string label,double current,double[] presets,double min,double max,Action<double> set)
        {
            var body=new StackPanel{Margin=new Thickness(16)};
            var dialog=new Window{Title=label+" · Tailles (px)",Owner=toolbar,Topmost=true,ShowInTaskbar=false,Width=305,
                SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,
                Background=PaletteBackground,Content=body};
            // Four labels, one for the current size and one for each of the three presets.
            string[] names={"Taille actuelle","Taille rapide 1","Taille rapide 2","Taille rapide 3"};
            // Field 0 holds the current size, and fields 1 to 3 follow the presets in order.
            var fields=new[]{current}.Concat(presets).Select((size,i)=>{
                var line=new DockPanel{Margin=new Thickness(0,0,0,7)};
                var field=new TextBox{Text=FormatSize(size),Width=74,Padding=new Thickness(5)};
                AutomationProperties.SetName(field,names[i]);
                DockPanel.SetDock(field,Dock.Right);
                line.Children.Add(field);
                line.Children.Add(new Label{Content=names[i],Target=field});
                body.Children.Add(line);
                return field;
            }).ToArray();
            var error=new TextBlock{Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
            body.Children.Add(error);
            var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            actions.Children.Add(new Button{Content="Annuler",IsCancel=true,Margin=new Thickness(0,6,8,0),Padding=new Thickness(10,5,10,5)});
            var apply=new Button{Content="Appliquer",IsDefault=true,Margin=new Thickness(0,6,0,0),Padding=new Thickness(10,5,10,5)};
            actions.Children.Add(apply);
            body.Children.Add(actions);
            // The current-size field gets focus with its text selected, so typing replaces it.
            dialog.Loaded+=delegate{fields[0].Focus();fields[0].SelectAll();};
            apply.Click+=delegate{
                var values=new double[fields.Length];
                for(int i=0;i<fields.Length;i++)
                {
                    // Commas become points and the text is parsed with the invariant culture, so
                    // 2,5 and 2.5 both give 2.5. The negated comparisons also reject NaN, and the
                    // first bad field is focused without applying anything.
                    if(!double.TryParse(fields[i].Text.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out values[i])
                        ||!(values[i]>=min)||!(values[i]<=max))
                    {
                        error.Text="Choisis une taille de "+FormatSize(min)+" à "+FormatSize(max)+" px.";
                        error.Visibility=Visibility.Visible;
                        fields[i].Focus();
                        return;
                    }
                }
                set(values[0]);
                // Copies values 1 to 3 over the preset array the caller owns.
                Array.Copy(values,1,presets,0,presets.Length);
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                dialog.DialogResult=true;
            };
            return dialog.ShowDialog()==true;
        }

        void SavePalette()
        {
            // Sends the colour, the current widths and every preset array to the board as a
            // desktop-settings object.
            board.UpdateDesktopPreferences(new{type="desktop-settings",color,width,markerWidth,eraser,penSizes,markerSizes,eraserSizes});
        }

        /// <summary>
        /// True for the modes in which a drag draws a figure rather than ink.
        /// </summary>
        bool DrawsFigure
        {
            get{return mode=="line"||mode=="axis"||mode=="shapes"||mode=="cube";}
        }

        void AddFigureButton(string key,string icon,string label,bool solid)
        {
            var button=Tool(icon,label,delegate{});
            button.Tag=icon;
            button.Click+=delegate{
                // Four columns of figures, filtered by IsSolid, each with its figure- icon.
                var grid=new UniformGrid{Columns=4};
                foreach(var item in figures.Where(entry=>entry.IsSolid==solid))
                {
                    // Choosing a figure stores it and sets this button's key as the mode, so
                    // shapes and cube stay separate modes.
                    var choice=Tool("figure-"+item.Key,item.Label,delegate{CloseQuickPalette();figure=item;SetMode(key);});
                    choice.Width=52;
                    choice.Height=52;
                    // Only the figure currently in use under this same mode is highlighted.
                    if(figure==item&&mode==key)choice.Background=PaletteActive;
                    grid.Children.Add(choice);
                }
                OpenQuickPalette(button,grid);
            };
            tools.Children.Add(button);
            buttons[key]=button;
        }

        void ClearFigurePreview()
        {
            // Removes the previewed strokes and axis labels from the canvas before forgetting
            // them.
            if(figurePreview.Count>0)ink.Strokes.Remove(figurePreview);
            foreach(var label in axisLabels)ink.Children.Remove(label);
            ForgetFigurePreview();
        }

        /// <summary>
        /// Forgets the preview without removing it from the canvas, which is how a finished figure
        /// stays drawn.
        /// </summary>
        void ForgetFigurePreview()
        {
            figurePreview.Clear();
            axisLabels.Clear();
        }

        void PreviewFigure(Point end)
        {
            // Each mouse move redraws the preview from scratch between start and the given end
            // point.
            ClearFigurePreview();
            // Drags shorter than 3 pixels draw nothing.
            if((end-start).Length<3)return;
            if(mode=="line"){AddFigureStroke(new[]{start,end});return;}
            if(mode=="axis"){DrawAxis(start,end);return;}
            if(figure==null)return;
            // The arrow head grows with the shaft up to 24 pixels; a 40 pixel drag gives a 10
            // pixel head.
            if(figure.Key=="arrow")
            {
                AddFigureStroke(new[]{start,end});
                DrawArrow(start,end,Math.Min(24,(end-start).Length*0.25));
                return;
            }
            // Other figures fill the dragged rectangle and need at least 3 pixels in both
            // directions.
            var bounds=new Rect(start,end);
            if(bounds.Width<3||bounds.Height<3)return;
            // Circle, sphere and cube are forced square on the shorter side, anchored at start.
            // With start (100,100) and end (40,180) the side is 60, X moves left to 40 because the
            // drag went left, and Y stays 100, giving (40,100,60,60).
            if(figure.Key=="circle"||figure.Key=="sphere"||figure.Key=="cube")
            {
                double side=Math.Min(bounds.Width,bounds.Height);
                bounds=new Rect(start.X-(end.X<start.X?side:0),start.Y-(end.Y<start.Y?side:0),side,side);
            }
            // Visible outlines are drawn solid and the Hidden path is drawn dashed.
            DrawFigurePath(figure.Solid,bounds,false);
            DrawFigurePath(figure.Hidden,bounds,true);
        }

        /// <summary>
        /// Figure strokes use the current drawing attributes without curve fitting, so corners stay
        /// sharp, and each is tracked in figurePreview.
        /// </summary>
        void AddFigureStroke(IEnumerable<Point> points)
        {
            var stylusPoints=new StylusPointCollection(points.Select(point=>new StylusPoint(point.X,point.Y)));
            var attributes=ink.DefaultDrawingAttributes.Clone();
            attributes.FitToCurve=false;
            var stroke=new Stroke(stylusPoints){DrawingAttributes=attributes};
            ink.Strokes.Add(stroke);
            figurePreview.Add(stroke);
        }

        void DrawFigurePath(string path,Rect bounds,bool dashed)
        {
            if(string.IsNullOrEmpty(path))return;
            // Cloning gives a modifiable copy that can take the transform.
            var geometry=Geometry.Parse(path).Clone();
            // Path data lives in a 0 to 1000 box that is scaled into bounds: for bounds at (50,40)
            // of size 200 by 100, the point (500,500) lands at (150,90).
            geometry.Transform=new MatrixTransform(bounds.Width/1000,0,0,bounds.Height/1000,bounds.X,bounds.Y);
            // Flattening with a half-pixel tolerance turns arcs and curves into line and polyline
            // segments, the only kinds collected below.
            foreach(PathFigure shape in geometry.GetFlattenedPathGeometry(0.5,ToleranceType.Absolute).Figures)
            {
                var points=new List<Point>{shape.StartPoint};
                foreach(PathSegment segment in shape.Segments)
                {
                    var line=segment as LineSegment;
                    if(line!=null)points.Add(line.Point);
                    var polyline=segment as PolyLineSegment;
                    if(polyline!=null)points.AddRange(polyline.Points);
                }
                // Closed figures repeat their start point so the outline meets itself.
                if(shape.IsClosed)points.Add(shape.StartPoint);
                if(points.Count>=2)
                {
                    if(dashed)DrawDashes(points);
                    else AddFigureStroke(points);
                }
            }
        }

        /// <summary>
        /// Walks the polyline and carries the leftover step from one segment into the next, so
        /// dashes continue around corners.
        /// </summary>
        void DrawDashes(List<Point> points)
        {
            // Dash and gap lengths grow with the pen width: width 3 gives 7.2 pixel dashes and 4.8
            // pixel gaps, and thinner pens use at least 5 and 4.
            double dash=Math.Max(5,width*2.4);
            double gap=Math.Max(4,width*1.6);
            double step=dash;
            bool drawing=true;
            var piece=new List<Point>{points[0]};
            for(int i=1;i<points.Count;i++)
            {
                Point position=points[i-1],target=points[i];
                var direction=target-position;
                double remaining=direction.Length;
                // Near-zero segments are skipped so a zero vector is never normalized.
                if(remaining<0.01)continue;
                direction.Normalize();
                // For a 20 pixel segment at width 3, a dash ends at 7.2 and is stroked, the gap
                // ends at 12.0 and starts the next piece, and that dash ends at 19.2 and is
                // stroked. That leaves 0.8, so a step of 4.0 of gap carries into the next segment.
                while(remaining>=step)
                {
                    position+=direction*step;
                    remaining-=step;
                    piece.Add(position);
                    // Ending a dash emits it; ending a gap leaves its end point in piece as the
                    // start of the next dash.
                    if(drawing){AddFigureStroke(piece);piece.Clear();}
                    drawing=!drawing;
                    step=drawing?dash:gap;
                }
                step-=remaining;
                // Inside a dash the corner point is kept, so the dash bends with the path.
                if(drawing&&remaining>0.01)piece.Add(target);
            }
            // Emits an unfinished dash at the end.
            if(piece.Count>1)AddFigureStroke(piece);
        }

        /// <summary>
        /// Draws an open V head at the point to, with arms reaching size back along the shaft and
        /// half of size to each side.
        /// </summary>
        void DrawArrow(Point from,Point to,double size)
        {
            var direction=to-from;
            direction.Normalize();
            var normal=new Vector(-direction.Y,direction.X);
            var basePoint=to-direction*size;
            AddFigureStroke(new[]{basePoint-normal*size*0.5,to,basePoint+normal*size*0.5});
        }

        void DrawAxis(Point from,Point to)
        {
            var direction=to-from;
            double length=direction.Length;
            // Axes shorter than 80 pixels draw nothing.
            if(length<80)return;
            direction.Normalize();
            var normal=new Vector(-direction.Y,direction.X);
            // Labels, margin and ticks scale with length. A 320 pixel axis gets 18 point labels, a
            // 12 pixel margin at each end, 12 pixel ticks spaced 29.6 apart, and an 11 pixel head
            // at width 3.
            double fontSize=Math.Min(18,length/16);
            double margin=Math.Min(12*fontSize/18,length*0.1);
            double tick=Math.Min(12,fontSize);
            AddFigureStroke(new[]{from,to});
            DrawArrow(from,to,length*0.025*(1+Math.Min(width,8)/8));
            for(int i=0;i<=10;i++)
            {
                // Eleven ticks run from the margin near from to the margin near to.
                var point=from+direction*(margin+i*(length-2*margin)/10);
                AddFigureStroke(new[]{point-normal*tick/2,point+normal*tick/2});
                var center=point+normal*(tick/2+fontSize*0.75);
                // Ticks are labelled -5 to 5, with the hyphen replaced by a typographic minus.
                var label=new TextBlock{Text=(i-5).ToString(French).Replace('-','−'),FontSize=fontSize,Foreground=BrushFor(color)};
                // Measuring first gives the size needed to centre the label beside its tick.
                label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
                InkCanvas.SetLeft(label,center.X-label.DesiredSize.Width/2);
                InkCanvas.SetTop(label,center.Y-label.DesiredSize.Height/2);
                ink.Children.Add(label);
                axisLabels.Add(label);
            }
        }

        void MakeToolbar()
        {
            // Keeps the old position and visibility across a rebuild; the first build starts at
            // (24,80).
            double left=toolbar==null?24:toolbar.Left;
            double top=toolbar==null?80:toolbar.Top;
            bool wasVisible=toolbar!=null && toolbar.IsVisible;
            CloseQuickPalette();
            // The previous window and its buttons are discarded, so buttons must be cleared and
            // refilled.
            if(toolbar!=null) toolbar.Close();
            buttons.Clear();
            toolbar=new Window{Title="Stylet Bureau · ObtaNex", WindowStyle=WindowStyle.None,
                ResizeMode=ResizeMode.NoResize, AllowsTransparency=true, Background=Brushes.Transparent,
                Topmost=true, ShowInTaskbar=false, ShowActivated=false, SizeToContent=SizeToContent.WidthAndHeight,
                Left=left,Top=top};
            var orientation=horizontal?Orientation.Horizontal:Orientation.Vertical;
            var root=new StackPanel{Orientation=orientation};
            var grip=ToolImage("grip");
            grip.Width=16;
            grip.Height=13;
            var handle=new Border{Width=horizontal?20:42,Height=horizontal?40:18,Background=Brushes.Transparent,
                Cursor=Cursors.SizeAll,Child=grip,ContextMenu=Options(),ToolTip="Déplacer la palette · Clic droit pour revenir au tableau"};
            // DragMove throws unless the left button is down, and such exceptions are swallowed
            // here.
            handle.MouseLeftButtonDown+=delegate{try{toolbar.DragMove();}catch{}};
            root.Children.Add(handle);
            tools=new StackPanel{Orientation=orientation};
            // Hiding the toolbar also returns to click-through mouse mode and shows the launcher.
            root.Children.Add(Tool("close","Masquer le stylet",delegate{CloseQuickPalette();SetMode("mouse");toolbar.Hide();ShowLauncher();}));
            AddSharedPaletteTools();
            // Tools scroll along the toolbar's axis once they exceed the work area minus room for
            // the frame, with floors of 120 and 220 pixels.
            root.Children.Add(new ScrollViewer{Content=tools,VerticalScrollBarVisibility=horizontal?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=horizontal?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled,
                MaxHeight=Math.Max(120,SystemParameters.WorkArea.Height-110),MaxWidth=Math.Max(220,SystemParameters.WorkArea.Width-80)});
            toolbar.Content=PaletteFrame(root,4,true);
            toolbar.SourceInitialized+=delegate{Native.NoActivate(toolbar);};
            // Stops the toolbar from moving past the left or top edge of the virtual screen; the
            // right and bottom edges are not limited.
            toolbar.LocationChanged+=delegate{
                if(toolbar.Left<SystemParameters.VirtualScreenLeft) toolbar.Left=SystemParameters.VirtualScreenLeft;
                if(toolbar.Top<SystemParameters.VirtualScreenTop) toolbar.Top=SystemParameters.VirtualScreenTop;
            };
            // A rebuilt toolbar is shown only if the old one was visible.
            if(wasVisible) toolbar.Show();
        }

        ContextMenu Options()
        {
            var menu=new ContextMenu();
            AddMenu(menu,"Retour au tableau",board.ReturnToBoard);
            AddMenu(menu,"Zoomer",delegate{Native.Magnify(true);});
            AddMenu(menu,"Dézoomer",delegate{Native.Magnify(false);});
            AddMenu(menu,"Annuler",Undo);
            AddMenu(menu,"Rétablir",Redo);
            // Removes the selected strokes and elements; the elements are copied to an array
            // before they are removed from the collection.
            AddMenu(menu,"Supprimer la sélection",delegate{
                var strokes=ink.GetSelectedStrokes();
                var elements=ink.GetSelectedElements().ToArray();
                ink.Strokes.Remove(strokes);
                foreach(var element in elements) ink.Children.Remove(element);
                Snapshot();
            });
            // Clearing also records a step, so it can be undone.
            AddMenu(menu,"Effacer les annotations",delegate{ink.Strokes.Clear();ink.Children.Clear();Snapshot();});
            return menu;
        }

        static void AddMenu(ContextMenu menu,string label,Action action)
        {var item=new MenuItem{Header=label};item.Click+=delegate{action();};menu.Items.Add(item);}

        /// <summary>
        /// The launcher is created once and reused; it sits 20 pixels from the left and 70 pixels
        /// above the bottom of the work area.
        /// </summary>
        void ShowLauncher()
        {
            if(launcher==null)
            {
                launcher=new Window{Title="Rouvrir le stylet · ObtaNex",WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,
                    Topmost=true,ShowInTaskbar=false,ShowActivated=false,SizeToContent=SizeToContent.WidthAndHeight,
                    Left=20,Top=SystemParameters.WorkArea.Bottom-70};
                var panel=new StackPanel{Orientation=Orientation.Horizontal};
                panel.Children.Add(Tool("pen","Stylet",delegate{toolbar.Show();launcher.Hide();}));
                panel.Children.Add(Tool("board","Tableau",board.ReturnToBoard));
                launcher.Content=panel;
                launcher.SourceInitialized+=delegate{Native.NoActivate(launcher);};
            }
            launcher.Show();
        }

        void SetMode(string value)
        {
            // Any drag in progress is cancelled first, so a preview never survives a mode change.
            CancelDrag();
            mode=value;
            // Pen and highlighter draw ink, eraser erases by point and select selects; every other
            // mode, figures and hand included, turns off InkCanvas editing and leaves the mouse to
            // Down, Move and Up.
            ink.EditingMode=value=="pen"||value=="highlighter"?InkCanvasEditingMode.Ink:value=="eraser"?InkCanvasEditingMode.EraseByPoint:value=="select"?InkCanvasEditingMode.Select:InkCanvasEditingMode.None;
            // Attributes are rebuilt from the current colour and widths on every call, so changed
            // settings take effect through SetMode.
            var drawing=new DrawingAttributes{Color=(Color)ColorConverter.ConvertFromString(color),Width=value=="highlighter"?markerWidth:width,
                Height=value=="highlighter"?markerWidth:width,IsHighlighter=value=="highlighter",FitToCurve=true};
            ink.DefaultDrawingAttributes=drawing;
            ink.EraserShape=new EllipseStylusShape(eraser,eraser);
            // Only mouse mode lets clicks pass through the overlay to the desktop.
            Native.ClickThrough(overlay,value=="mouse");
            foreach(var entry in buttons)
                PaintToolButton(entry.Value, entry.Key==value);
            if(colorSwatch!=null) colorSwatch.Background=BrushFor(color);
        }

        void Down(object sender,MouseButtonEventArgs e)
        {
            // Only figure and hand modes start a custom drag; other modes leave the event to the
            // InkCanvas.
            if(!DrawsFigure && mode!="hand")return;
            start=last=e.GetPosition(ink);
            // dragging reflects whether capture succeeded, so a failed capture starts no drag.
            dragging=ink.CaptureMouse();
            e.Handled=true;
        }

        void Move(object sender,MouseEventArgs e)
        {
            // last is updated on every move, even without a drag, so AddText can place text near
            // the pointer.
            last=e.GetPosition(ink);
            if(!dragging)return;
            if(DrawsFigure)
            {
                PreviewFigure(last);
                return;
            }
            // Hand mode moves all strokes and elements by the distance since the previous move,
            // then resets start so the moves do not add up.
            var move=last-start;
            var matrix=new Matrix();matrix.Translate(move.X,move.Y);
            ink.Strokes.Transform(matrix,false);
            foreach(UIElement element in ink.Children)
            {
                InkCanvas.SetLeft(element,InkCanvas.GetLeft(element)+move.X);
                InkCanvas.SetTop(element,InkCanvas.GetTop(element)+move.Y);
            }
            start=last;
        }

        void Up(object sender,MouseButtonEventArgs e)
        {
            if(!dragging)return;
            dragging=false;
            if(DrawsFigure)
            {
                PreviewFigure(e.GetPosition(ink));
            }
            // A hand drag always counts as a change; a figure drag counts only if it left preview
            // strokes.
            bool changed=mode=="hand"||figurePreview.Count>0;
            // Forgetting the preview instead of clearing it keeps the finished figure on the
            // canvas.
            ForgetFigurePreview();
            // dragging is already false here, so the LostMouseCapture raised by releasing capture
            // does not cancel the figure.
            ink.ReleaseMouseCapture();
            if(changed) Snapshot();
            e.Handled=true;
        }

        void CancelDrag()
        {
            if(!dragging)return;
            dragging=false;
            ClearFigurePreview();
            // Hand moves are already applied to the canvas, so a cancelled hand drag still records
            // a step.
            if(mode=="hand") Snapshot();
            if(ink.IsMouseCaptured) ink.ReleaseMouseCapture();
        }

        void AddText()
        {
            // Text is entered in a modal dialog; once it closes, the canvas switches to select
            // mode so the block can be moved.
            SetMode("mouse");
            var dialog=new Window{Title="Texte",Width=400,Height=230,WindowStartupLocation=WindowStartupLocation.CenterScreen,Topmost=true};
            var panel=new StackPanel{Margin=new Thickness(14)};
            var input=new TextBox{AcceptsReturn=true,Height=100,TextWrapping=TextWrapping.Wrap};
            var size=new Slider{Minimum=10,Maximum=80,Value=24,Margin=new Thickness(0,8,0,8)};
            var ok=new Button{Content="✓",Height=34};
            ok.Click+=delegate{
                // Empty or whitespace text adds nothing; otherwise the block goes at the last
                // pointer position, but no closer than 60 pixels to the top and left edges.
                if(!string.IsNullOrWhiteSpace(input.Text))
                {var item=new TextBlock{Text=input.Text,FontSize=size.Value,Foreground=BrushFor(color)};InkCanvas.SetLeft(item,Math.Max(60,last.X));InkCanvas.SetTop(item,Math.Max(60,last.Y));ink.Children.Add(item);Snapshot();}
                dialog.Close();SetMode("select");
            };
            panel.Children.Add(input);panel.Children.Add(size);panel.Children.Add(ok);
            dialog.Content=panel;dialog.Loaded+=delegate{input.Focus();};dialog.ShowDialog();
        }

        /// <summary>
        /// Serializes the strokes with StrokeCollection.Save and records each text block's text,
        /// size, colour string and position; other child elements are not captured.
        /// </summary>
        Scene Capture()
        {
            using(var stream=new MemoryStream())
            {
                ink.Strokes.Save(stream);
                return new Scene{Ink=stream.ToArray(),Text=ink.Children.OfType<TextBlock>().Select(t=>new TextItem{Text=t.Text,Size=t.FontSize,Color=t.Foreground.ToString(),X=InkCanvas.GetLeft(t),Y=InkCanvas.GetTop(t)}).ToList()};
            }
        }

        void Snapshot()
        {
            if(suspended)return;
            var scene=Capture();
            // A new step taken after an undo discards the redo branch.
            if(historyIndex+1<history.Count)history.RemoveRange(historyIndex+1,history.Count-historyIndex-1);
            history.Add(scene);
            // History keeps at most 48 entries: the oldest is dropped and the index points at the
            // newest.
            if(history.Count>48)history.RemoveAt(0);
            historyIndex=history.Count-1;
        }

        void Apply(Scene scene)
        {
            suspended=true;
            // Replaces the stroke collection and rebuilds every text block from the scene.
            using(var stream=new MemoryStream(scene.Ink))ink.Strokes=new StrokeCollection(stream);
            ink.Children.Clear();
            foreach(var item in scene.Text)
            {var text=new TextBlock{Text=item.Text,FontSize=item.Size,Foreground=BrushFor(item.Color)};InkCanvas.SetLeft(text,item.X);InkCanvas.SetTop(text,item.Y);ink.Children.Add(text);}
            suspended=false;
        }

        /// <summary>
        /// Undo stops at index 0, the oldest state kept; Redo moves forward only while newer states
        /// exist.
        /// </summary>
        void Undo(){if(historyIndex>0)Apply(history[--historyIndex]);}
        void Redo(){if(historyIndex+1<history.Count)Apply(history[++historyIndex]);}

        /// <summary>
        /// Showing always starts in mouse mode, so the desktop remains clickable.
        /// </summary>
        public void Show(){overlay.Show();toolbar.Show();SetMode("mouse");}
        /// <summary>
        /// Hiding cancels any drag and closes any popup first, and it also hides the launcher.
        /// </summary>
        public void Hide(){CancelDrag();CloseQuickPalette();overlay.Hide();toolbar.Hide();if(launcher!=null)launcher.Hide();}
        /// <summary>
        /// Disposing the tray icon removes it from the notification area.
        /// </summary>
        public void Dispose(){CloseQuickPalette();if(tray!=null)tray.Dispose();overlay.Close();toolbar.Close();if(launcher!=null)launcher.Close();}

        /// <summary>
        /// Adapts a WPF window to the WinForms IWin32Window owner interface by exposing its native
        /// handle.
        /// </summary>
        sealed class DialogOwner : WinForms.IWin32Window
        {
            public IntPtr Handle { get; private set; }
            public DialogOwner(Window owner){Handle=new WindowInteropHelper(owner).Handle;}
        }
    }
}
