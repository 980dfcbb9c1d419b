/*
 * Builds, in code, the two item templates the window exposes as static properties: a selectable
 * project button and a news card. Each template ignores both lambda arguments and builds a fresh
 * control tree. Its values arrive through path bindings resolved against the item's data context,
 * which is Name, Status, Cover and IsSelected for projects and Category, Date, Title and Text for
 * news.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalneTec.Launcher.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every call of the lambda builds a new tree, so no two items share controls.
        /// </summary>
        public static FuncDataTemplate<object> ProjectItemTemplate { get; } =
            new FuncDataTemplate<object>((_, _) => BuildProjectItem());

        public static FuncDataTemplate<object> NewsItemTemplate { get; } =
            new FuncDataTemplate<object>((_, _) => BuildNewsItem());

        private static Control BuildProjectItem()
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(10, 10, 10, 10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The command lives on the window's data context, not on the item. The binding
            // therefore walks up to the nearest Window ancestor, and it resolves only once the
            // button sits inside a window.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectProjectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty-path binding passes the item itself, so the selection command receives the
            // clicked project.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Adds the "selected" style class while IsSelected is true and removes it when false.
            button.BindClass("selected", new Binding("IsSelected"), null);

            // The first column is fixed at 56 to match the cover width, and the text takes the
            // remaining space, 12 units away.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("56,*"),
                ColumnSpacing = 12
            };

            var cover = new Image
            {
                Width = 56,
                Height = 66,
                Stretch = Stretch.UniformToFill
            };
            cover.Bind(Image.SourceProperty, new Binding("Cover"));

            // UniformToFill can spill past the 56 by 66 image box, so this border clips it and
            // rounds the corners.
            var coverBorder = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                ClipToBounds = true,
                Child = cover
            };
            grid.Children.Add(coverBorder);

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 5
            };
            Grid.SetColumn(textPanel, 1);

            var name = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            textPanel.Children.Add(name);

            var status = new TextBlock
            {
                FontSize = 10,
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap
            };
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            textPanel.Children.Add(status);

            grid.Children.Add(textPanel);
            button.Content = grid;
            return button;
        }

        private static Control BuildNewsItem()
        {
            var border = new Border
            {
                Classes = { "setting" },
                Margin = new Thickness(0, 0, 0, 14)
            };

            var panel = new StackPanel
            {
                Spacing = 12
            };

            // The category fills the star column, and the date sits at the right in an Auto column
            // sized to its own text.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var category = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            category.Bind(TextBlock.TextProperty, new Binding("Category"));
            // The foreground tracks the "MNGAccent" resource as an observable, so it follows
            // changes to that resource once the text block can find it in the tree.
            category.Bind(TextBlock.ForegroundProperty, category.GetResourceObservable("MNGAccent"));
            header.Children.Add(category);

            var date = new TextBlock
            {
                Classes = { "muted" },
                FontSize = 11
            };
            Grid.SetColumn(date, 1);
            date.Bind(TextBlock.TextProperty, new Binding("Date"));
            header.Children.Add(date);

            panel.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var text = new TextBlock
            {
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Classes = { "muted" }
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            panel.Children.Add(text);

            border.Child = panel;
            return border;
        }
    }
}
