/*
 * Downloads teletext pages over HTTP, turns their HTML into a text format with colour names
 * between pipes, and offers a keypad dialog for typing a page number. TeletekstPage holds one page
 * and subpage pair. Its Retrieve call clears the link fields, then serves two special pages
 * locally or builds a URL, downloads and parses the page, and falls back to an error resource if
 * anything fails in that path. In TeletekstNumber, button clicks and arrow, Enter and Back keys
 * call AddNumber or DelNumber, and UpdateNumber then redraws the label and the OK button. The
 * dialog ends by setting DialogResult, and the caller reads PageNumber.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;     
using System.Resources;

namespace Solvonia.Teletekst {                                                    
  public class TeletekstPage {
    protected int page;
    protected int subpage;
    /// <summary>
    /// These hold the link targets found by the last Retrieve; 0 means the page had no such link.
    /// </summary>
    protected int nextpage = 0;
    protected int prevpage = 0;
    protected int nextsubpage = 0;
    protected int prevsubpage = 0;
    protected string contents = "";

    public TeletekstPage(int page, int subpage) { this.page = page; this.subpage = subpage; }

    public string Contents {
      get { return contents; }
    }

    public int Page {
      get { return page; }
    }

    public int SubPage {
      get { return subpage; }
    }

    public int NextPage {
      get { return nextpage; }
    }

    public int PreviousPage {
      get { return prevpage; }
    }

    public int NextSubPage {
      get { return nextsubpage; }
    }

    public int PreviousSubPage {
      get { return prevsubpage; }
    }

    /// <summary>
    /// Runs synchronously and replaces Contents on every call. It returns true for the two local
    /// special pages as well as for a parsed download.
    /// </summary>
    public bool Retrieve() { 
      WebResponse resp = null; 
      bool success = true;

      // Reset variables:
      contents = "";
      nextpage = 0;
      prevpage = 0;
      nextsubpage = 0;
      prevsubpage = 0;
     
      // Page 0-0 is a blank black screen with no network access, and 999-1 reads "aboutpage" from
      // the "Teletekst" resource set.
      if(page == 0 && subpage == 0)
        contents = "|black| ";
      else if(page == 999 && subpage == 1) {
        // About Page:
        ResourceManager rm = new ResourceManager("Teletekst",Assembly.GetExecutingAssembly());
        contents = rm.GetString("aboutpage");
      }
      else try {
        string response = "", url = "";
    
        // Numbers are zero-padded, so page 101 subpage 2 becomes "101-02". Pages above 899 go to
        // another server, which is also sent the assembly version.
        if(page > 899)
          url = "http://www.pages-server.example/cgi-bin/teletekst.cgi?page=" + page.ToString("000") + "&subpage=" + subpage.ToString("00") + "&version=" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        else
          url = "http://teletekst.nos.nl/tekst/" + page.ToString("000") + "-" + subpage.ToString("00") + ".html";

        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
     
        // Set the Accept header the same as a browser would
        request.Accept = "*/*"; 
        request.Referer = url;

        request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322)";
        request.Headers.Set("Accept-Language", "nl");

        // GetResponse throws on network failures and HTTP error statuses, and the catch below
        // handles those.
        resp = request.GetResponse();

        // Convert the return handle into a string
        StreamReader stream = new StreamReader(resp.GetResponseStream(),Encoding.GetEncoding("windows-1252"));
        // Reads in chunks of 1024 characters and appends each chunk until Read returns 0.
        char[] buffer = new char[1024];
        int count = stream.Read(buffer, 0, buffer.Length);
        while (count > 0)
        {
          response += new String(buffer, 0, count);
          count = stream.Read(buffer, 0, buffer.Length);
        }
        resp.Close();		

        // Get next page info:
        Regex re = new Regex(@"<A\s+HREF=""(?<page>\d+)-(?<subpage>\d+).html""[^>]+>(?<desc>[&lgt;]+)</", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        MatchCollection ms = re.Matches(response);
        foreach(Match m in ms) {
          string desc = m.Groups["desc"].Value;
        
          if(desc.Equals("&lt;"))
            prevpage = Convert.ToInt32(m.Groups["page"].Value);
          else if(desc.Equals("&gt;"))
            nextpage = Convert.ToInt32(m.Groups["page"].Value);
          else if(desc.Equals("&lt;&lt;"))
            prevsubpage = Convert.ToInt32(m.Groups["subpage"].Value);
          else if(desc.Equals("&gt;&gt;"))
            nextsubpage = Convert.ToInt32(m.Groups["subpage"].Value);
        }

        // Get <PRE> from the response:
        re = new Regex("<PRE>(?<tt>.+)</PRE>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        ms = re.Matches(response);

        // Should be exactly one match remaining:
        if(ms.Count == 1)
          response = ms[0].Groups["tt"].ToString();
        else
          throw(new InvalidOperationException("Invalid page contents."));

        // Format the contents:
        response = Regex.Replace(response, @"(.+)[\n\r]+[^\n\r]+[\n\r]+$", @"$1", RegexOptions.Singleline);
        // Every named HTML entity becomes a single apostrophe, so "&gt;" in the page text shows as
        // "'" too. Numeric ones such as "&#39;" are left as they are.
        response = Regex.Replace(response, @"&\w*;", @"'",RegexOptions.IgnoreCase);
        // Link tags are removed but their inner text is kept.
        response = Regex.Replace(response, @"</?A[^>]*?>", "", RegexOptions.IgnoreCase);
        // A tag such as <FONT color=yellow> becomes "|yellow|", and the closing tag is removed.
        response = Regex.Replace(response, @"<FONT color=(\w+)>", "|$1|", RegexOptions.IgnoreCase);
        response = Regex.Replace(response, @"</FONT>", "", RegexOptions.IgnoreCase);
        // Drops each run of line breaks and the space after the word or colour tag that follows it,
        // keeping the tag, so "\n|white| nat" becomes "|white|nat". At the start of the text only
        // that space is dropped.
        response = Regex.Replace(response, @"(^|[\n\r]+)([\|\w]+) ", "$2", RegexOptions.Singleline);

        // Contents is assigned only once every parsing step has passed. An exception anywhere
        // earlier leaves the error page instead.
        contents = response;
      }			
      catch {
        // Catches every exception from the download and parse, including a missing PRE block.
        ResourceManager rm = new ResourceManager("Teletekst",Assembly.GetExecutingAssembly());
        contents = rm.GetString("errorpage");
        success = false;
      }
      finally {
        // Closes the response whenever GetResponse returned one, even if parsing failed.
        if(resp != null) resp.Close();		
      }

      return success;
    }
  }

  /// <summary>
  /// A modal dialog that builds pagenumber as "ddd" or "ddd-dd". A digit can be entered directly
  /// from a button, or chosen with Up/Down and committed with Right/Enter.
  /// </summary>
  public class TeletekstNumber : System.Windows.Forms.Form {
    private const UInt16 SCREEN_WIDTH = 240;
    private const UInt16 SCREEN_HEIGHT = 294;
    private System.Windows.Forms.Button[] btns;
    private System.Windows.Forms.Button btnclear;
    private System.Windows.Forms.Button btnok;
    private System.Windows.Forms.Label lblpagenumber;
    private string pagenumber;
    /// <summary>
    /// pagekey is the digit 0–9 currently chosen with the arrow keys. inputkey means that digit is
    /// shown but not yet added.
    /// </summary>
    private int pagekey;
    private bool inputkey;
    
    public string PageNumber {
      get { return pagenumber; }
    }

    public TeletekstNumber() { TeletekstNumber_Load(); }

    private void TeletekstNumber_Load() { 
      // Initialize parameters:
      this.pagenumber = "";
      this.pagekey = 0;
      this.inputkey = false;

      // Setup form:
      ClientSize = new Size(SCREEN_WIDTH, SCREEN_HEIGHT);
      this.Text = "Teletekst Pagina";
      this.MaximizeBox = false;
      this.MinimizeBox = false;

      // Add controls...
      this.lblpagenumber = new Label();
      this.lblpagenumber.Font = new Font("Tahoma",28,FontStyle.Bold);
      this.lblpagenumber.Location = new Point(5,0); 
      this.lblpagenumber.Text = "";
      this.lblpagenumber.Width = SCREEN_WIDTH;
      this.lblpagenumber.Height = 46;
      this.Controls.Add(this.lblpagenumber);

      // Create Buttons:
      this.btns = new System.Windows.Forms.Button[12];
      for(int i=0; i < 12; i++) {
        this.btns[i] = new System.Windows.Forms.Button();
        this.btns[i].Font = new Font("Tahoma",28,FontStyle.Bold);
        // Lays the buttons out in three columns 75 px apart and rows 60 px apart from y=60. For
        // example, i=4 is placed at (85,120). The label text "&n" underlines the digit as a
        // mnemonic.
        this.btns[i].Location = new Point(10 + i % 3 * 75, 60 + i / 3 * 60);
        this.btns[i].Size = new System.Drawing.Size(65, 50);
        this.btns[i].Text = "&" + Convert.ToString(i+1);
        this.btns[i].Click += new System.EventHandler(btns_Click);
        this.btns[i].KeyUp += new KeyEventHandler(this.TeletekstNumber_KeyUp);

        this.Controls.Add(this.btns[i]);
      }
      // Special Buttons:
      this.btns[9].Text = "&Cl";
      this.btns[9].Font = new Font("Tahoma",20,FontStyle.Bold);
      this.btns[10].Text = "&0";
      this.btns[11].Text = "&OK";
      this.btns[11].Font = new Font("Tahoma",20,FontStyle.Bold);
      // OK stays disabled until three digits have been typed.
      this.btns[11].Enabled = false;
      this.btnclear = this.btns[9];
      this.btnok = this.btns[11];
 
      // The form and every button share the same key handler, so the keys work whichever control
      // has focus.
      KeyUp += new KeyEventHandler(this.TeletekstNumber_KeyUp);
    }

    /// <summary>
    /// The dash is inserted after the third digit, so "101" plus '2' gives "101-2". At length 6
    /// ("101-23") further digits are ignored. Any pending arrow-key digit is cleared.
    /// </summary>
    private void AddNumber(char number) { 
      // Setup new number string:
      if(pagenumber.Length == 3)
        pagenumber = pagenumber + "-" + number;
      else if(pagenumber.Length != 6)
        pagenumber = pagenumber + number;
      inputkey = false;
    }
    
    /// <summary>
    /// On an empty number this cancels the dialog. At length 5 it removes the digit and the dash
    /// ("101-2" becomes "101"); otherwise it removes one character.
    /// </summary>
    private void DelNumber() { 
      // Setup new number string:
      if(pagenumber.Length == 0)
        this.DialogResult = DialogResult.Cancel;
      else if(pagenumber.Length == 5)
        pagenumber = pagenumber.Substring(0, pagenumber.Length - 2);
      else
        pagenumber = pagenumber.Substring(0, pagenumber.Length - 1);
    }

    private void UpdateNumber() { 
      // A pending digit is shown after the number with a leading & so the label underlines it, and
      // a dash is added when three digits are present.
      if(inputkey)
        lblpagenumber.Text = pagenumber + (pagenumber.Length == 3 ? "-&" : "&") + Convert.ToString(pagekey);
      else
        lblpagenumber.Text = pagenumber;

      btnok.Enabled = pagenumber.Length > 2;
    }

    /// <summary>
    /// Enter with fewer than three digits closes the dialog as cancelled instead of OK.
    /// </summary>
    private void ConfirmNumber() { 
      if(btnok.Enabled)
        this.DialogResult = DialogResult.OK;
      else
        this.DialogResult = DialogResult.Cancel;
    }

    private void TeletekstNumber_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) { 
      // The first press starts at 0 for Up or 9 for Down. Later presses wrap around: 9 Up gives
      // (9+10+1)%10=0, and 0 Down gives (0+10-1)%10=9.
      if(e.KeyCode == Keys.Up | e.KeyCode == Keys.Down) {
        if(inputkey)
          pagekey = Math.Abs(pagekey + 10 + (e.KeyCode == Keys.Up ? 1 : -1)) % 10;
        else
          pagekey = e.KeyCode == Keys.Up ? 0 : 9;
        inputkey = true;
      }
      else if(e.KeyCode == Keys.Right | (e.KeyCode == Keys.Enter & (sender == btnok | sender == this))) {
        if(inputkey)
          AddNumber(Convert.ToChar(Convert.ToString(pagekey)));
        else
          ConfirmNumber();
      }
      else if(e.KeyCode == Keys.Left)
        if(inputkey)
          inputkey = false;
        else DelNumber();
      else if(e.KeyCode == Keys.Back)
        DelNumber();

      // Only these keys are marked handled and redraw the label; other keys change nothing.
      if(e.KeyCode == Keys.Left || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Right
          || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Back) {
        e.Handled = true;
        UpdateNumber();
      }
    }

    /// <summary>
    /// Buttons at indexes 0–8 stand for digits 1–9, index 10 is 0, 9 is clear and 11 is OK.
    /// </summary>
    private void btns_Click(object sender, System.EventArgs e) {
      // Handle buttonpress for [0-9]
      System.Windows.Forms.Button btn = (Button)sender;

      if(btn.Equals(this.btnok))
        ConfirmNumber();
      else if(btn.Equals(this.btnclear))
        DelNumber();
      else if(btn == btns[10])
        AddNumber('0');
      else for(int i=0; i < 9; i++) if(this.btns[i].Equals(btn)) {
        AddNumber(Convert.ToChar(Convert.ToString(i+1)));
        break;
      }      

      UpdateNumber();
    }
  }
}
