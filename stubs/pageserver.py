#!/usr/bin/env python3
"""Stand-in for the two page servers that TeletekstPage.Retrieve asks, which can't be reached here:
the teletext server (http://teletekst.nos.nl/tekst/NNN-SS.html, pages below 900) and the program's
own page server (http://www.pages-server.example/cgi-bin/teletekst.cgi?page=NNN&subpage=SS&version=V,
pages 900 and above). It serves the pages kept in pages/ beside it (NNN-SS.txt, one row a line,
colour changes written as |name|) as the HTML the client parses, with navigation links to the
pages and subpages it has, and 404 for any other page. It listens on 127.0.0.1 as an HTTP proxy,
answering the full URLs that a client sends to a proxy.

Usage: pageserver.py COMMAND [ARG ...]
runs COMMAND with http_proxy pointing at the stand-in and stops with it, giving its exit code."""
import html, os, re, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PAGES = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'pages')
COLS = 39


def requested(url):
    """The (page, subpage) that a URL of either server asks for, or None."""
    parts = urlsplit(url)
    m = re.fullmatch(r'/tekst/(\d{3})-(\d{2})\.html', parts.path)
    if parts.hostname == 'teletekst.nos.nl' and m and int(m[1]) < 900:
        return int(m[1]), int(m[2])
    query = parse_qs(parts.query)
    page, subpage = query.get('page', [''])[0], query.get('subpage', [''])[0]
    if (parts.hostname == 'www.pages-server.example' and parts.path == '/cgi-bin/teletekst.cgi'
            and re.fullmatch(r'\d{3}', page) and int(page) > 899 and re.fullmatch(r'\d{2}', subpage)):
        return int(page), int(subpage)
    return None


def row(line):
    """One row: a FONT tag and a space, then 39 cells with further FONT tags at colour changes."""
    parts = re.split(r'\|(\w+)\|', line)
    colour = 'white'
    if len(parts) > 1 and parts[0] == '':
        colour, parts = parts[1], parts[2:]
    out, cells = '<FONT color=%s> ' % colour, 0
    for i, part in enumerate(parts):
        if i % 2:
            out += '</FONT><FONT color=%s>' % part
        else:
            out += html.escape(part, quote=False)
            cells += len(part)
    return out + ' ' * (COLS - cells) + '</FONT>'


def navigation(page, subpage):
    """The links to the neighbouring pages and subpages of the same server's pages."""
    have = {(int(name[:3]), int(name[4:6])) for name in os.listdir(PAGES)
            if re.fullmatch(r'\d{3}-\d{2}\.txt', name) and (int(name[:3]) > 899) == (page > 899)}
    links = []
    before = [p for p, s in have if p < page]
    if before:
        links.append((max(before), 1, '&lt;'))
    if (page, subpage - 1) in have:
        links.append((page, subpage - 1, '&lt;&lt;'))
    if (page, subpage + 1) in have:
        links.append((page, subpage + 1, '&gt;&gt;'))
    after = [p for p, s in have if p > page]
    if after:
        links.append((min(after), 1, '&gt;'))
    return ' '.join(['%03d-%02d' % (page, subpage)] + ['<A HREF="%03d-%02d.html" class=nav>%s</A>' % link for link in links])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        wanted = requested(self.path)
        path = os.path.join(PAGES, '%03d-%02d.txt' % wanted) if wanted else ''
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, encoding='utf-8') as f:
            rows = f.read().splitlines()
        body = ('<HTML><HEAD><TITLE>Teletekst %03d-%02d</TITLE></HEAD><BODY><PRE>\n' % wanted
                + ''.join(row(line) + '\n' for line in rows) + navigation(*wanted) + '\n</PRE></BODY></HTML>\n')
        data = body.encode('windows-1252')
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=windows-1252')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    server = ThreadingHTTPServer(('127.0.0.1', 0), Handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    proxy = 'http://127.0.0.1:%d' % server.server_port
    print('pageserver: serving pages on %s' % proxy, file=sys.stderr)
    sys.exit(subprocess.call(sys.argv[1:], env=dict(os.environ, http_proxy=proxy)))
