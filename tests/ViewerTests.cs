/*
 * These tests drive a shown TeletekstViewer through its private handlers, fields and menus,
 * reached by reflection, and then read the private curpage to see which page is loaded. The page
 * number pad and the favourites menu are handled from Application.Idle callbacks, so the test can
 * act on them while they are open and before the key that opened them returns. Each test instance
 * moves the process into a new temporary folder and moves back on Dispose, so every test starts
 * with its own favourites file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Solvonia.Teletekst
{
	// What the viewer does, driven through its handlers, toolbar buttons and menu items against
	// stubs/pageserver.py. Each test runs in a folder of its own, where the favourites file goes.
	public class ViewerTests: IDisposable
	{
		/// <summary>
		/// The field initializer runs before the constructor body, so this holds the folder as it
		/// was before the move to the temporary one.
		/// </summary>
		private readonly string olddir=Directory.GetCurrentDirectory();

		public ViewerTests()
		{
			// A random folder name means no favourites file from an earlier test is read. The
			// current directory is process-wide, and tests run one at a time under the assembly's
			// CollectionBehavior setting.
			string dir=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
		}

		public void Dispose()
		{
			// The forms are copied with ToArray first, because closing a form removes it from
			// OpenForms while the loop is still going through them.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
			Directory.SetCurrentDirectory(olddir);
		}

		/// <summary>
		/// If no private instance field has this name, GetField returns null and the call throws.
		/// </summary>
		private static object Get(object o,string name)
		{
			return o.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(o);
		}

		private static object Call(object o,string name,params object[] args)
		{
			return o.GetType().GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(o,args);
		}

		/// <summary>
		/// Pumps messages once after Show, so the messages from showing the viewer are handled
		/// before the test drives it.
		/// </summary>
		private static TeletekstViewer Viewer()
		{
			TeletekstViewer viewer=new TeletekstViewer();
			viewer.Show();
			Application.DoEvents();
			return viewer;
		}

		/// <summary>
		/// Gives text such as "101-2", the same form the history and favourites menu items use.
		/// </summary>
		private static string Current(TeletekstViewer viewer)
		{
			TeletekstPage page=(TeletekstPage)Get(viewer,"curpage");
			return page.Page+"-"+page.SubPage;
		}

		private static void Click(TeletekstViewer viewer,string button)
		{
			// Calls the toolbar click handler directly with the named private button and a null
			// sender.
			Call(viewer,"btns_ButtonClick",null,new ToolBarButtonClickEventArgs((ToolBarButton)Get(viewer,button)));
		}

		private static void Key(Control control,Keys key)
		{
			// Finds the handler by the control's type name, for example TeletekstViewer_KeyUp or
			// TeletekstNumber_KeyUp.
			Call(control,control.GetType().Name+"_KeyUp",control,new KeyEventArgs(key));
		}

		private static bool Enabled(TeletekstViewer viewer,string button)
		{
			return ((ToolBarButton)Get(viewer,button)).Enabled;
		}

		private static ContextMenu Menu(TeletekstViewer viewer,string name)
		{
			return (ContextMenu)Get(viewer,name);
		}

		// Runs use on the number pad once the G key has opened it, as the user sees it.
		private static void WithPad(TeletekstViewer viewer,Action<TeletekstNumber,Button[]> use)
		{
			// The delegate refers to itself, so it is declared as null first. On each idle tick it
			// returns early until a visible pad exists. Then it removes itself, so use runs only
			// once.
			EventHandler idle=null;
			idle=delegate
			{
				TeletekstNumber pad=Application.OpenForms.OfType<TeletekstNumber>().FirstOrDefault(form => form.Visible);
				if (pad==null) return;
				Application.Idle-=idle;
				use(pad,(Button[])Get(pad,"btns"));
			};
			Application.Idle+=idle;
			Key(viewer,Keys.G);
		}

		private static void GoTo(TeletekstViewer viewer,string number)
		{
			WithPad(viewer,(pad,buttons) =>
			{
				// Digits '1' to '9' map to buttons 0 to 8, '0' maps to button 10, and button 11
				// confirms. For example, "110" clicks 0, 0, 10 and then 11.
				foreach (char digit in number) buttons[digit=='0'?10:digit-'1'].PerformClick();
				buttons[11].PerformClick();
			});
		}

		[Fact]
		public void StartShowsTheAboutPage()
		{
			TeletekstViewer viewer=new TeletekstViewer();
			// The about page is already loaded in the constructor, before Show.
			Assert.Equal("999-1",Current(viewer));
			Assert.Equal(PageTests.Resource("aboutpage"),((TeletekstPage)Get(viewer,"curpage")).Contents);
			Assert.Equal("Teletekst Viewer",viewer.Text);
		}

		[Fact]
		public void PageStepsFollowTheLinksOfThePage()
		{
			TeletekstViewer viewer=Viewer();
			Click(viewer,"btnhomepage");
			Assert.Equal("100-1",Current(viewer));
			Assert.False(Enabled(viewer,"btnprevpage"));
			Click(viewer,"btnprevpage");
			Assert.Equal("100-1",Current(viewer));
			Click(viewer,"btnnextpage");
			Assert.True(Enabled(viewer,"btnnextsubpage"));
			Assert.False(Enabled(viewer,"btnprevsubpage"));
			Key(viewer,Keys.Down);
			Assert.Equal("101-2",Current(viewer));
			Assert.False(Enabled(viewer,"btnnextsubpage"));
			Key(viewer,Keys.Up);
			Assert.Equal("101-1",Current(viewer));
			Click(viewer,"btnnextpage");
			Assert.Equal("102-1",Current(viewer));
			Click(viewer,"btnprevpage");
			Assert.Equal("101-1",Current(viewer));
		}

		[Fact]
		public void NumberPadGoesToThePageTyped()
		{
			TeletekstViewer viewer=Viewer();
			bool okearly=true;
			string typed=null;
			Bitmap shown=null;
			WithPad(viewer,(pad,buttons) =>
			{
				buttons[0].PerformClick();
				buttons[10].PerformClick();
				// With only "1" and "0" typed, the confirm button is expected to be disabled.
				okearly=buttons[11].Enabled;
				Key(pad,Keys.Up);
				Key(pad,Keys.Up);
				Key(pad,Keys.Right);
				buttons[4].PerformClick();
				Key(pad,Keys.Back);
				buttons[9].PerformClick();
				buttons[0].PerformClick();
				buttons[1].PerformClick();
				// The label is read and also drawn into a bitmap, so the check below can look for
				// dark pixels.
				Label number=(Label)Get(pad,"lblpagenumber");
				typed=number.Text;
				shown=new Bitmap(number.Width,number.Height);
				number.DrawToBitmap(shown,new Rectangle(Point.Empty,number.Size));
				buttons[11].PerformClick();
			});
			Assert.False(okearly);
			Assert.Equal("101-2",typed);
			Assert.Equal("101-2",Current(viewer));
			// The typed number is drawn, not only set.
			Assert.Contains(Enumerable.Range(0,shown.Width).SelectMany(x => Enumerable.Range(0,shown.Height).Select(y => shown.GetPixel(x,y))),pixel => pixel.GetBrightness()<0.3);

			// Cl on an empty number cancels, and nothing loads.
			WithPad(viewer,(pad,buttons) => buttons[9].PerformClick());
			Assert.Equal("101-2",Current(viewer));
			// The cancelled pad adds nothing, so history still holds only the one entry left by
			// the earlier load.
			Assert.Single(Menu(viewer,"historymenu").MenuItems.Cast<MenuItem>());
		}

		[Fact]
		public void HistoryKeepsTheLastTenPagesLeft()
		{
			TeletekstViewer viewer=Viewer();
			Assert.False(Enabled(viewer,"btnhistory"));
			Click(viewer,"btnhomepage");
			// Eleven pages are left in turn: 999-1, then 100-1 and 101-1 five times each. Only the
			// last ten are kept, oldest first, so 999-1 drops out, [0] is 100-1 and [9] is 101-1.
			// The history button returns to that page, the one last left.
			for (int i=0;i<5;i++)
			{
				Click(viewer,"btnnextpage");
				Click(viewer,"btnprevpage");
			}
			Menu.MenuItemCollection history=Menu(viewer,"historymenu").MenuItems;
			Assert.Equal(10,history.Count);
			Assert.Equal("100-1",history[0].Text);
			Assert.Equal("101-1",history[9].Text);
			Click(viewer,"btnhistory");
			Assert.Equal("101-1",Current(viewer));
			history[1].PerformClick();
			Assert.Equal("100-1",Current(viewer));
		}

		[Fact]
		public void FavouritesAddLoadAndRemovePages()
		{
			TeletekstViewer viewer=Viewer();
			ContextMenu favourites=Menu(viewer,"favmenu");
			// Standaard, from the favorites resource, holds 100, Nieuws (101, 102) and 900.
			favourites.MenuItems[2].MenuItems[1].MenuItems[1].PerformClick();
			Assert.Equal("102-1",Current(viewer));
			string[] open=null;
			EventHandler idle=null;
			// While F has the menu open, this handler records its items, clicks Toevoegen to add
			// 102-1, and closes the menu through its non-public Hide method.
			idle=delegate
			{
				Application.Idle-=idle;
				open=favourites.MenuItems.Cast<MenuItem>().Select(item => item.Text).ToArray();
				favourites.MenuItems[0].PerformClick();
				Call(favourites,"Hide");
			};
			Application.Idle+=idle;
			Key(viewer,Keys.F);
			Assert.Equal(new[] {"Toevoegen","-","Standaard","-","Sluiten"},open);
			// Skip(4) passes the fixed items ahead of the page entries, leaving just the added
			// 102-1.
			Assert.Equal(new[] {"102-1"},favourites.MenuItems.Cast<MenuItem>().Skip(4).Select(item => item.Text));
			Click(viewer,"btnhomepage");
			favourites.MenuItems[4].PerformClick();
			Assert.Equal("102-1",Current(viewer));
			// Calling the Popup handler directly rebuilds the menu for 102-1. That page is already
			// a favourite, so the first item becomes Verwijderen, and clicking it removes the
			// page.
			Call(viewer,"favmenu_Popup",favourites,EventArgs.Empty);
			Assert.Equal("Verwijderen",favourites.MenuItems[0].Text);
			favourites.MenuItems[0].PerformClick();
			Assert.Equal(4,favourites.MenuItems.Count);
		}

		[Fact]
		public void TenFavouritesSurviveARestart()
		{
			TeletekstViewer viewer=Viewer();
			ContextMenu favourites=Menu(viewer,"favmenu");
			// Each page 110 to 119 is loaded through the pad. It is not a favourite yet, so item 0
			// adds it.
			for (int page=110;page<120;page++)
			{
				GoTo(viewer,page.ToString());
				Call(viewer,"favmenu_Popup",favourites,EventArgs.Empty);
				favourites.MenuItems[0].PerformClick();
			}
			viewer.Close();
			// A new viewer started in the same folder lists all ten pages in the same order.
			favourites=Menu(Viewer(),"favmenu");
			Assert.Equal(Enumerable.Range(110,10).Select(page => page+"-1"),favourites.MenuItems.Cast<MenuItem>().Skip(4).Select(item => item.Text));
		}

		[Fact]
		public void ClickOnAPageNumberOpensIt()
		{
			TeletekstViewer viewer=Viewer();
			Click(viewer,"btnhomepage");
			PictureBox telebox=(PictureBox)Get(viewer,"telebox");
			// Colour tags are stripped to leave the plain 39-column text, and +1 aims at the
			// middle digit of "101". Each cell is 6 by 11 pixels, and +3/+5 reaches its centre.
			// For example, index 80 becomes 81, which is column 3 and row 2, giving point (21,27).
			int cell=Regex.Replace(((TeletekstPage)Get(viewer,"curpage")).Contents,@"\|\w*\|","").IndexOf("101")+1;
			// The click handler is given no coordinates, so the real cursor is moved over the
			// digit.
			Cursor.Position=telebox.PointToScreen(new Point(cell%39*6+3,cell/39*11+5));
			Call(viewer,"telebox_Click",telebox,EventArgs.Empty);
			Assert.Equal("101-1",Current(viewer));
		}

		[Fact]
		public void PagesFrom900OpenLikeAnyOther()
		{
			TeletekstViewer viewer=Viewer();
			GoTo(viewer,"900");
			Assert.StartsWith("|yellow| Programma-informatie",((TeletekstPage)Get(viewer,"curpage")).Contents);
			Click(viewer,"btnnextpage");
			Assert.Equal("901-1",Current(viewer));
			// 901 has no next page, so the next-page button is disabled there.
			Assert.False(Enabled(viewer,"btnnextpage"));
			Click(viewer,"btnprevpage");
			Assert.Equal("900-1",Current(viewer));
		}
	}
}
