/*
 * Each test builds a TeletekstPage for a page and subpage number, calls Retrieve, and checks the
 * returned flag, Contents and the four link numbers. Pages 999-1 and 0-0 are answered without the
 * page server. Pages from 900 up come from the server's second path. A page the server lacks makes
 * Retrieve return false, shows the errorpage resource and sets every link to 0.
 */
using System.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvonia.Teletekst {
  // TeletekstPage as the viewer uses it; all but the built-in pages come from stubs/pageserver.py.
  public class PageTests {
    /// <summary>
    /// Reads a string from the "Teletekst" resources in TeletekstPage's own assembly, so the
    /// expected text is the same text the page loads; ViewerTests also uses it.
    /// </summary>
    internal static string Resource(string name) {
      return new ResourceManager("Teletekst", typeof(TeletekstPage).Assembly).GetString(name);
    }

    [Fact]
    public void BuiltInPagesNeedNoServer() {
      TeletekstPage about = new TeletekstPage(999, 1), blank = new TeletekstPage(0, 0);
      Assert.True(about.Retrieve());
      Assert.Equal(Resource("aboutpage"), about.Contents);
      Assert.True(blank.Retrieve());
      Assert.Equal("|black| ", blank.Contents);
    }

    [Fact]
    public void PageBelow900ComesInMarkupWithItsLinks() {
      TeletekstPage page = new TeletekstPage(101, 2);
      Assert.True(page.Retrieve());
      // Each row is a colour tag followed by 39 cells of text, and the second row is blank. In the
      // last row, " pagina " fills 8 cells, so "102" is padded to 31 to make 8+31=39.
      Assert.Equal("|yellow|" + " Nieuws                          2/2".PadRight(39) + "|white|" + new string(' ', 39)
        + "|white|" + " Het weer van morgen staat op".PadRight(39) + "|white| pagina |aqua|" + "102".PadRight(31), page.Contents);
      // Page 101-2 is the last subpage (2/2), so it has a previous subpage 1 and no next subpage,
      // shown as 0.
      Assert.Equal(new[] { 100, 102, 1, 0 }, new[] { page.PreviousPage, page.NextPage, page.PreviousSubPage, page.NextSubPage });
    }

    [Fact]
    public void Page900AndAboveComesFromTheSecondServer() {
      // The stand-in serves 9xx pages only on the second server's path.
      TeletekstPage page = new TeletekstPage(900, 1);
      Assert.True(page.Retrieve());
      Assert.StartsWith("|yellow| Programma-informatie", page.Contents);
      Assert.Equal(901, page.NextPage);
    }

    [Fact]
    public void MissingPageGivesTheErrorPage() {
      TeletekstPage page = new TeletekstPage(103, 1);
      Assert.False(page.Retrieve());
      Assert.Equal(Resource("errorpage"), page.Contents);
      Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { page.PreviousPage, page.NextPage, page.PreviousSubPage, page.NextSubPage });
    }
  }
}
