using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Contracts;
using DesktopInterface.BillingCodes;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// The billing code tree of the user (children are loaded when a code is expanded) and a list of the user's recently
    /// used codes, or of the codes a search pattern finds (an empty pattern shows the tree again); the code picked from
    /// the list or the tree is selected through the cache.
    /// </summary>
    public class BillingCodesControl : UserControl
    {
        readonly IBillingCodesCache billingCodesCache;
        readonly TreeView codeTree = new TreeView { MinWidth = 260, MinHeight = 160 };
        readonly TextBox searchBox = new TextBox { MinWidth = 180 };
        readonly TextBlock listTitle = new TextBlock { Text = LocalizedResources.BillingCodesControl_RecentlyUsed };
        readonly ListBox codeList = new ListBox { DisplayMemberPath = nameof(BillingCode.Id), MinWidth = 260, MinHeight = 80 };
        BillingCode[] recentlyUsed = new BillingCode[0];
        BillingCode pickedCode;

        public BillingCodesControl(IBillingCodesCache billingCodesCache, string jobTitle)
        {
            this.billingCodesCache = billingCodesCache;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = string.Format(LocalizedResources.BillingCodesControl_Prompt, jobTitle) });
            var searchButton = new Button { Content = LocalizedResources.BillingCodesControl_Search, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            searchButton.Click += async (sender, args) => await Search();
            var searchRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            searchRow.Children.Add(searchBox);
            searchRow.Children.Add(searchButton);
            panel.Children.Add(searchRow);
            panel.Children.Add(listTitle);
            panel.Children.Add(codeList);
            panel.Children.Add(codeTree);
            panel.Children.Add(DialogParts.Buttons(Select));
            Content = panel;

            codeList.SelectionChanged += (sender, args) => pickedCode = codeList.SelectedItem as BillingCode;
            codeTree.SelectedItemChanged += (sender, args) => pickedCode = (codeTree.SelectedItem as TreeViewItem)?.Tag as BillingCode;
            Loaded += async (sender, args) =>
            {
                await LoadRoots();
                codeList.ItemsSource = recentlyUsed = await billingCodesCache.GetRecentlyUsed();
            };
        }

        public long? SelectedBillingCode { get; private set; }

        async Task LoadRoots()
        {
            codeTree.Items.Clear();
            foreach (var code in await billingCodesCache.GetRoots())
            {
                codeTree.Items.Add(CreateItem(code));
            }
        }

        TreeViewItem CreateItem(BillingCode code)
        {
            var item = new TreeViewItem { Header = code.Id, Tag = code };
            if (code.HasChildren)
            {
                var childrenLoaded = false;
                item.Items.Add(string.Empty);
                item.Expanded += async (sender, args) =>
                {
                    if (args.OriginalSource != item || childrenLoaded)
                    {
                        return;
                    }

                    childrenLoaded = true;
                    item.Items.Clear();
                    foreach (var child in await billingCodesCache.GetChildren(code))
                    {
                        item.Items.Add(CreateItem(child));
                    }
                };
            }

            return item;
        }

        async Task Search()
        {
            var pattern = searchBox.Text.Trim();
            if (pattern.Length == 0)
            {
                listTitle.Text = LocalizedResources.BillingCodesControl_RecentlyUsed;
                codeList.ItemsSource = recentlyUsed;
                codeTree.Visibility = Visibility.Visible;
                return;
            }

            listTitle.Text = string.Format(LocalizedResources.BillingCodesControl_Found, pattern);
            codeList.ItemsSource = await billingCodesCache.SearchBillingCodes(pattern);
            codeTree.Visibility = Visibility.Collapsed;
        }

        async void Select()
        {
            if (!(pickedCode is BillingCode code))
            {
                return;
            }

            if (await billingCodesCache.SelectCode(code))
            {
                SelectedBillingCode = code.Id;
                Window.GetWindow(this).DialogResult = true;
                return;
            }

            await LoadRoots();
        }
    }
}
