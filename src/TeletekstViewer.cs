/*
 * Shows teletext pages from TeletekstPage in a fixed-size Windows Forms window, with toolbar
 * navigation, a history drop-down and a favourites menu. The constructor builds the UI, which
 * loads favourites and then page 999-1. LoadPage is the single way pages change: it pushes the
 * current page onto the history menu, retrieves the new one, sets which navigation buttons are
 * enabled and discards the cached bitmap. telebox_Paint then rebuilds that bitmap from the page
 * text, reading |name| colour codes. Favourites come from a resource string and a text file at
 * start and are written back to the file when the form closes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;

namespace Solvonia.Teletekst
{
	public class TeletekstViewer: Form
	{
		private const int SCREEN_WIDTH=240;
		private const int SCREEN_HEIGHT=294;
		private const int PAGE_ROWS=24;
		/// <summary>
		/// 39 columns of 6 pixels plus the 3-pixel left margin used when drawing gives 237 pixels,
		/// which fits in SCREEN_WIDTH.
		/// </summary>
		private const int PAGE_COLS=39;
		private const int CHAR_WIDTH=6;
		private const int CHAR_HEIGHT=11;
		private const int HISTORY_MAX=10;
		/// <summary>
		/// Caps only the user favourites read from the file; LoadFavourites adds 4 fixed items
		/// first, so reading stops at 14 menu items.
		/// </summary>
		private const int FAV_MAX=10;

		private PictureBox telebox;
		/// <summary>
		/// Null means the next paint must rebuild the image from curpage; LoadPage disposes it and
		/// sets it to null.
		/// </summary>
		private Bitmap cachedbmp;
		private TeletekstPage curpage;
		private ToolBarButton btngopage;
		private ToolBarButton btnprevpage,btnprevsubpage;
		private ToolBarButton btnhomepage;
		private ToolBarButton btnnextsubpage,btnnextpage;
		private ToolBarButton btnhistory;
		private ToolBarButton btnfav;
		private ToolBar toolbar;
		private ContextMenu historymenu,favmenu;
		/// <summary>
		/// Relative path; on Windows CE the constructor prefixes the Windows folder.
		/// </summary>
		private string FAV_FILE="nosttnet.txt";

		public TeletekstViewer()
		{
			if (Environment.OSVersion.Platform==PlatformID.WinCE)
				FAV_FILE="\\Windows\\"+FAV_FILE;
			this.Closed+=new EventHandler(TeletekstViewer_Closed);
			TeletekstViewer_Load();
		}

		private void TeletekstViewer_Load()
		{
			ResourceManager rm=new ResourceManager("Teletekst",Assembly.GetExecutingAssembly());
			this.ClientSize = new Size(SCREEN_WIDTH, SCREEN_HEIGHT);
			this.MinimizeBox=!(Environment.OSVersion.Platform==PlatformID.WinCE);
			this.MaximizeBox=false;
			this.Text = "Teletekst Viewer";
			this.Icon=(Icon)rm.GetObject("teletekst");

				// Icon list
			ImageList iconlist=new ImageList();
			// Images are added in toolbar-button order because the button loop sets ImageIndex=i;
			// the images at 1 and 7 fall on separators, which get ImageIndex -1.
			iconlist.Images.Add((Icon)rm.GetObject("select"));
			iconlist.Images.Add((Icon)rm.GetObject("teletekst"));
			iconlist.Images.Add((Icon)rm.GetObject("left"));
			iconlist.Images.Add((Icon)rm.GetObject("up"));
			iconlist.Images.Add((Icon)rm.GetObject("home"));
			iconlist.Images.Add((Icon)rm.GetObject("down"));
			iconlist.Images.Add((Icon)rm.GetObject("right"));
			iconlist.Images.Add((Icon)rm.GetObject("teletekst"));
			iconlist.Images.Add((Icon)rm.GetObject("history"));
			iconlist.Images.Add((Icon)rm.GetObject("favorite"));

				// Menus
			historymenu=new ContextMenu();
			favmenu=new ContextMenu();
			favmenu.Popup+=new EventHandler(favmenu_Popup);

				// Toolbar
			toolbar=new ToolBar();
			toolbar.ImageList=iconlist;
			toolbar.ButtonClick+=new ToolBarButtonClickEventHandler(btns_ButtonClick);

				// Buttons
			ToolBarButton[] buttons=new ToolBarButton[10];
			for (int i=0;i<buttons.Length;i++)
			{
				buttons[i]=new ToolBarButton();
				buttons[i].Style=ToolBarButtonStyle.PushButton;
				buttons[i].ImageIndex=i;
				toolbar.Buttons.Add(buttons[i]);
			}
			buttons[1].Style=ToolBarButtonStyle.Separator;
			buttons[1].ImageIndex=-1;
			buttons[7].Style=ToolBarButtonStyle.Separator;
			buttons[7].ImageIndex=-1;
			buttons[8].Style=ToolBarButtonStyle.DropDownButton;
			buttons[8].DropDownMenu=historymenu;
			// Stays disabled until LoadPage first pushes a page into the history menu.
			buttons[8].Enabled=false;
			buttons[9].Style=ToolBarButtonStyle.DropDownButton;
			buttons[9].DropDownMenu=favmenu;

			btngopage=buttons[0];
			btnprevpage=buttons[2];
			btnprevsubpage=buttons[3];
			btnhomepage=buttons[4];
			btnnextsubpage=buttons[5];
			btnnextpage=buttons[6];
			btnhistory=buttons[8];
			btnfav=buttons[9];
			this.Controls.Add(toolbar);

				// Favorites
			LoadFavourites(rm.GetString("favorites"));

				// TeletekstBox
			this.telebox=new PictureBox();
			this.telebox.Left=0;
			this.telebox.Width=SCREEN_WIDTH;
			if (Environment.OSVersion.Platform==PlatformID.WinCE) this.telebox.Top=0; 
			else this.telebox.Top=26;
			this.telebox.Height=269;
			this.telebox.BackColor=Color.Black;
			this.telebox.Paint+=new PaintEventHandler(telebox_Paint);
			this.telebox.Click+=new EventHandler(telebox_Click);
			// A null curpage makes the first LoadPage skip the history push.
			this.curpage=null;
			this.LoadPage(999,1);
			this.Controls.Add(this.telebox);
			this.KeyUp+=new KeyEventHandler(TeletekstViewer_KeyUp);
			this.telebox.KeyUp+=new KeyEventHandler(TeletekstViewer_KeyUp);
			this.toolbar.KeyUp+=new KeyEventHandler(TeletekstViewer_KeyUp);
		}

		/// <summary>
		/// Lets keys drive the toolbar by calling btns_ButtonClick directly; Left and G open the
		/// page dialog, and Right and F open favourites.
		/// </summary>
		private void TeletekstViewer_KeyUp(object sender,KeyEventArgs e)
		{
			ToolBarButton btn=null;
			switch (e.KeyCode)
			{
				case Keys.Left: btn=btngopage; break;
				case Keys.Up: btn=btnprevsubpage; break;
				case Keys.Down: btn=btnnextsubpage; break;
				case Keys.Right: btn=btnfav; break;
				case Keys.G: btn=btngopage; break;
				case Keys.F: btn=btnfav; break;
			}
			if (btn!=null) 
			{
				if (btn.Equals(btnfav)) 
				{
					// This extra item has no click handler and is removed once btns_ButtonClick
					// returns, so it never stays in favmenu or reaches SaveFavourites.
					MenuItem closeItem=new MenuItem();
					closeItem.Text="Sluiten";
					favmenu.MenuItems.Add(closeItem);
					btns_ButtonClick(null,new ToolBarButtonClickEventArgs(btn));
					favmenu.MenuItems.Remove(closeItem);
				}
				else btns_ButtonClick(null,new ToolBarButtonClickEventArgs(btn));
				e.Handled=true;
			}
		}

		private void TeletekstViewer_Closed(object sender,EventArgs e)
		{
			SaveFavourites();
		}
		//--
		// Form resource
		//--
		private void telebox_Paint(object sender, PaintEventArgs e)
		{
			// Copies only the invalidated region from the cache, so repaints do not re-parse the
			// page.
			if (cachedbmp!=null) e.Graphics.DrawImage(cachedbmp,e.ClipRectangle,e.ClipRectangle,GraphicsUnit.Pixel);
			else 
			{
				// Create new cached image
				cachedbmp=new Bitmap(telebox.Width,telebox.Height);
				Graphics newGraph=Graphics.FromImage(cachedbmp);

				// Parse page and draw to screen
				Font drawFont=new Font("Courier New",9,FontStyle.Regular);
				SolidBrush drawBrush=new SolidBrush(Color.Black);
				string curchar,colorchars;
				string contents=curpage.Contents;
				colorchars="";
				bool ctrlcode=false;
				int i;
				int charcounter=0;
				// Cached
				e.Graphics.FillRectangle(drawBrush,0,0,this.telebox.Width,this.telebox.Height);
				newGraph.FillRectangle(drawBrush,0,0,this.telebox.Width,this.telebox.Height);

				// A '|' opens a colour code and the next '|' closes it, switching the brush via
				// ColorFromName; only characters outside codes take a cell and advance
				// charcounter. Example: charcounter 40 is column 1, row 1, drawn at x=9, y=11
				// (y=14 for a '*' block).
				for (i=0;i<contents.Length;i++)
				{
					curchar=contents[i].ToString();
					if (curchar.Equals("|"))
					{
						if (ctrlcode) // End // Start
						{
							drawBrush.Dispose();
							drawBrush=new SolidBrush(ColorFromName(colorchars));
							colorchars="";
							ctrlcode=false;
						}
						else ctrlcode=true;
					}
					else if (ctrlcode) colorchars+=curchar;
					else 
					{
						// A '*' fills the whole 6x11 cell with the current colour instead of
						// drawing a glyph.
						if (curchar.Equals("*")) newGraph.FillRectangle(drawBrush,new Rectangle((charcounter%PAGE_COLS)*CHAR_WIDTH+3,charcounter/PAGE_COLS*CHAR_HEIGHT+3,CHAR_WIDTH,CHAR_HEIGHT));
						else newGraph.DrawString(curchar,drawFont,drawBrush,new Rectangle((charcounter%PAGE_COLS)*CHAR_WIDTH+3,charcounter/PAGE_COLS*CHAR_HEIGHT,9,14));
						charcounter++;
					}
				}
				e.Graphics.DrawImage(cachedbmp,0,0);
				drawBrush.Dispose();
				drawFont.Dispose();
				newGraph.Dispose();

			}
		}

		private void telebox_Click(object sender, System.EventArgs e)
		{
			// Get spot
			Point mspot=telebox.PointToClient(Control.MousePosition);
			// Maps the click to a 0-based cell index without taking off the drawing margin.
			// Example: (65,30) gives 65/6=10 plus 30/11=2 rows times 39, which is cell 88.
			int charpos=mspot.X/CHAR_WIDTH+mspot.Y/CHAR_HEIGHT*PAGE_COLS;

			// Decode context (4 characters in each direction)
			string contents=curpage.Contents;
			bool ctrlcode=false;
			string posinfo="";
			int count=0;
			for (int i=0;i<contents.Length;i++) 
			{
				string curchar=contents[i].ToString();
				if (curchar.Equals("|")) ctrlcode=!ctrlcode; // Toggles ctrlcode mode
				else if (!ctrlcode)
				{
					count++;
					// count is 1-based, so this keeps visible characters whose counts run from
					// charpos-3 to charpos+3, up to seven characters.
					if (count>charpos-4 & count<charpos+4) posinfo+=curchar;
				}
			}
		
			// Check matches
			Regex pages=new Regex("\\D(\\d{3})\\D");
			Match pagematch=pages.Match(posinfo);
			if (pagematch.Success) 
			{
				this.Invalidate();
				LoadPage(System.Convert.ToInt32(pagematch.Groups[1].Value),1);
			}
		}

		private void pagemenuitem_Click(object sender,EventArgs e)
		{
			MenuItem mi=(MenuItem)sender;
			int page=0,subpage=0;
			// Text that does not hold a three-digit number is ignored.
			if (this.ParsePage(mi.Text,ref page,ref subpage)) LoadPage(page,subpage);
		}

		private void favmenu_Popup(object sender,EventArgs e)
		{
			// Only top-level items are searched, so a page listed only in the default submenu
			// still gets the add label. Item 0 is the action item created by LoadFavourites.
			if (MenuItemCollectionGetIndexByText(favmenu.MenuItems,Convert.ToString(curpage.Page)+"-"+Convert.ToString(curpage.SubPage))==-1) favmenu.MenuItems[0].Text="Toevoegen";
			else favmenu.MenuItems[0].Text="Verwijderen";
		}

		private void favmenuaction_Click(object sender,EventArgs e)
		{
			MenuItem menuitem=(MenuItem)sender;
			if (menuitem.Text.Equals("Toevoegen")) 
			{
				// Appends the current page as "page-subpage"; this path does not check FAV_MAX.
				menuitem=new MenuItem();
				menuitem.Text=System.Convert.ToString(curpage.Page)+"-"+System.Convert.ToString(curpage.SubPage);
				menuitem.Click+=new EventHandler(this.pagemenuitem_Click);
				favmenu.MenuItems.Add(menuitem);
			}
			else if (menuitem.Text.Equals("Verwijderen")) 
				favmenu.MenuItems.RemoveAt(MenuItemCollectionGetIndexByText(favmenu.MenuItems,Convert.ToString(curpage.Page)+"-"+Convert.ToString(curpage.SubPage)));
			// On Windows CE, calls the popup handler directly so item 0 shows the new label at once
			// after an add or remove.
			if (Environment.OSVersion.Platform==PlatformID.WinCE) favmenu_Popup(null,null);
		}

		private void btns_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			ToolBarButton clicked=e.Button;
			// Needed because TeletekstViewer_KeyUp calls this handler directly, even for buttons
			// LoadPage has disabled.
			if (!clicked.Enabled) return;
			// Both values start at 0 and a page loads only when both become nonzero. A cancelled
			// dialog, unparsable text or the favourites button leaves them 0.
			int page=0,subpage=0;

			if (clicked.Equals(btnprevpage) || clicked.Equals(btnnextpage)) subpage=1;
			else if (clicked.Equals(btnprevsubpage) || clicked.Equals(btnnextsubpage)) page=curpage.Page;

			if (clicked.Equals(btnprevpage)) page=curpage.PreviousPage;
			else if (clicked.Equals(btnnextpage)) page=curpage.NextPage;
			else if (clicked.Equals(btnnextsubpage)) subpage=curpage.NextSubPage;
			else if (clicked.Equals(btnprevsubpage)) subpage=curpage.PreviousSubPage;
			else if (clicked.Equals(btnhomepage)) 
			{
				page=100;
				subpage=1;
			}
			else if (clicked.Equals(btngopage)) 
			{
				TeletekstNumber gopageform=new TeletekstNumber();
				if (gopageform.ShowDialog()==DialogResult.OK) this.ParsePage(gopageform.PageNumber,ref page,ref subpage);
				gopageform.Dispose();
			}
			else if (clicked.Equals(btnhistory)) 
			{
				// The last history item is the most recent page, since LoadPage appends to the
				// end.
				if (historymenu.MenuItems.Count>0) this.ParsePage(historymenu.MenuItems[historymenu.MenuItems.Count-1].Text,ref page,ref subpage);
			}
			else if (clicked.Equals(btnfav))
			{
				// Raises the menu by 18 pixels per item so that it sits above the bottom; with 8
				// items y is 269+14-144=139.
				if (Environment.OSVersion.Platform==PlatformID.WinCE) favmenu.Show(telebox,new Point(SCREEN_WIDTH-49,telebox.Height+14-favmenu.MenuItems.Count*18));
				else favmenu.Show(toolbar,new Point(SCREEN_WIDTH-49,PAGE_ROWS));
			}
			if (page!=0 & subpage!=0)
			{
				this.LoadPage(page,subpage);
			}
		}

		//--
		// Teletekst functions
		//--
		private bool ParsePage(string page,ref int newpage,ref int newsubpage)
		{
			// Patterns
			Regex rex=new Regex(@"(\d{3})(-(\d+))?");

			// Matching
			Match mach=rex.Match(page);
			if (mach.Success)
			{
				newpage=Convert.ToInt32(mach.Groups[1].Value);
				newsubpage=mach.Groups[3].Value.Length==0?1:Convert.ToInt32(mach.Groups[3].Value);
				return true;
			}
			else return false;
		}

		private void LoadPage(int page,int subpage)
		{
			Cursor oldcurs=Cursor.Current;
			Cursor.Current=Cursors.WaitCursor;

			// Set history
			if (curpage!=null) 
			{
				MenuItem mi=new MenuItem();
				mi.Text=Convert.ToString(curpage.Page)+"-"+Convert.ToString(curpage.SubPage);
				mi.Click+=new EventHandler(this.pagemenuitem_Click);
				historymenu.MenuItems.Add(mi);
				// History keeps at most HISTORY_MAX entries by dropping the oldest one at index 0.
				if (historymenu.MenuItems.Count>HISTORY_MAX) historymenu.MenuItems.RemoveAt(0);
				btnhistory.Enabled=true;
			}

			// Add new page content
			curpage=new TeletekstPage(page,subpage);
			curpage.Retrieve();

			// Update menu Enabled attributes
			btnprevpage.Enabled=!(curpage.PreviousPage==0);
			btnprevsubpage.Enabled=!(curpage.PreviousSubPage==0);
			btnnextsubpage.Enabled=!(curpage.NextSubPage==0);
			btnnextpage.Enabled=!(curpage.NextPage==0);
			if (Environment.OSVersion.Platform==PlatformID.WinCE) favmenu_Popup(null,null);

			// Invalidate
			if (cachedbmp!=null) cachedbmp.Dispose();
			cachedbmp=null;
			this.toolbar.Invalidate();
			this.telebox.Invalidate();
			Cursor.Current=oldcurs;
		}

		//--
		// Menu devices
		//--
		private MenuItem ConvertMenu(string menudesc, string menutitle)
		{
			// Declaring vars
			int i=0;
			char curchar;
			MenuItem newmenu;
			MenuItem itemtoadd=new MenuItem();

			//  Add first element (with subs)
			itemtoadd.Text=menutitle;
			menutitle="";

			// Iterate other elements (and subs)
			for (;i<menudesc.Length;i++)
			{
				curchar=menudesc[i];
				if (curchar.Equals('|') | curchar.Equals('>') | curchar.Equals('<')) 
				{
					if (curchar.Equals('>'))
					{
						// Get a sub-menu
						newmenu=ConvertMenu(menudesc.Substring(i+1,menudesc.Substring(i).IndexOf('<')),menutitle);
						i+=menudesc.Substring(i).IndexOf('<');
					}
					else 
					{
						// Single menu item
						newmenu=new MenuItem();
						newmenu.Text=menutitle;
						newmenu.Click+=new EventHandler(this.pagemenuitem_Click);
					}

					// Add to large menu
					itemtoadd.MenuItems.Add(newmenu);
					menutitle="";
				}
				else menutitle+=curchar;
			}
			return itemtoadd;
		}

		private void LoadFavourites(string favdefault)
		{
			// Builds a fixed layout at indexes 0 to 3: the action item, a separator, the default
			// submenu and a separator. User favourites follow, one item per file line, which is
			// the layout SaveFavourites relies on.
			MenuItem menuitem;

			//--
			// Add action item
			//--
			menuitem=new MenuItem();
			menuitem.Text="action";
			menuitem.Click+=new EventHandler(this.favmenuaction_Click);
			favmenu.MenuItems.Add(menuitem);

			// Add seperator
			menuitem=new MenuItem();
			menuitem.Text="-";
			favmenu.MenuItems.Add(menuitem);

			// Add new favourites
			favmenu.MenuItems.Add(ConvertMenu(favdefault,"Standaard"));

			// Add seperator
			menuitem=new MenuItem();
			menuitem.Text="-";
			favmenu.MenuItems.Add(menuitem);

			// Read pages
			if (File.Exists(FAV_FILE))
			{
				// Read file
				StreamReader favfile=File.OpenText(FAV_FILE);

				// Parse content to favmenu
				string content;
				while ((content=favfile.ReadLine())!=null & favmenu.MenuItems.Count<(FAV_MAX+4))
				{
					menuitem=new MenuItem();
					menuitem.Text=content;
					menuitem.Click+=new EventHandler(this.pagemenuitem_Click);
					favmenu.MenuItems.Add(menuitem);
				}
				// Close
				favfile.Close();
			}
		}

		private void SaveFavourites()
		{
			StreamWriter favfile=new StreamWriter(FAV_FILE);
			// Starts at index 4 to skip the fixed items, overwriting the file with the remaining
			// top-level items.
			for (int i=4;i<favmenu.MenuItems.Count;i++) favfile.WriteLine(favmenu.MenuItems[i].Text);
			favfile.Close();
		}

		private int MenuItemCollectionGetIndexByText(Menu.MenuItemCollection mic,string txt)
		{
			// Returns the first exact match among top-level items only, or -1.
			for (int i=0;i<mic.Count;i++) if (mic[i].Text.Equals(txt)) return i;
			return -1;
		}

		private Color ColorFromName(string FromName)
		{
			// Exact, case-sensitive names; any other text, including an empty code, gives white.
			if (FromName.Equals("black")) return Color.Black;
			else if (FromName.Equals("maroon")) return Color.Maroon;
			else if (FromName.Equals("green")) return Color.Green;
			else if (FromName.Equals("olive")) return Color.Olive;
			else if (FromName.Equals("navy")) return Color.Navy;
			else if (FromName.Equals("purple")) return Color.Purple;
			else if (FromName.Equals("teal")) return Color.Teal;
			else if (FromName.Equals("silver")) return Color.Silver;
			else if (FromName.Equals("red")) return Color.Red;
			else if (FromName.Equals("lime")) return Color.Lime;
			else if (FromName.Equals("yellow")) return Color.Yellow;
			else if (FromName.Equals("gray")) return Color.Gray;
			else if (FromName.Equals("blue")) return Color.Blue;
			else if (FromName.Equals("fuchsia")) return Color.Fuchsia;
			else if (FromName.Equals("aqua")) return Color.Aqua;
			else if (FromName.Equals("white")) return Color.White;
			else return Color.White;
		}

		private static void Main() 
		{ 
			Application.Run(new TeletekstViewer()); 
		}
	}
}
