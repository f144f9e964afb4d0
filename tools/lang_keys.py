#!/usr/bin/env python3
"""Lists the Portuguese source texts that reach L.T, and checks Lang/*.json against them.
Keys: literal L.T("...") in src/IXMEDEX and src/IXMEDEX.Core (regular, @"", "a" + "b"),
the palette's Cmd("...") labels, the Shortcuts actions, and {local:T '...'} in the XAML views.
Run from the repository root. Prints the count per source, then each catalog's missing and stale
keys; --json prints the keys some catalog lacks (all of them when there is none) as a
Portuguese identity map to translate, and the report on stderr.
Exits 1 when a catalog is out of step or an L.T key is not a plain literal."""
import glob, html, json, re, sys

ESC = {'n': '\n', 't': '\t', 'r': '\r', '0': '\0', 'a': '\a', 'b': '\b', 'f': '\f', 'v': '\v'}

def literal(s, i):
    """The C# string literal (or "a" + @"b" concatenation) at s[i]: (value, end) or None."""
    out = []
    while True:
        m = re.compile(r'\s*(@?)"').match(s, i)
        if not m: return (''.join(out), i) if out else None
        j = m.end()
        while s[j] != '"' or (m.group(1) and s[j + 1] == '"'):
            if m.group(1): out.append(s[j]); j += 2 if s[j] == '"' else 1
            elif s[j] == '\\':
                n = s[j + 1]
                if n in 'ux':
                    h = re.compile(r'[0-9a-fA-F]{4}' if n == 'u' else r'[0-9a-fA-F]{1,4}').match(s, j + 2)
                    out.append(chr(int(h.group(), 16))); j = h.end()
                else: out.append(ESC.get(n, n)); j += 2
            else: out.append(s[j]); j += 1
        i = j + 1
        p = re.compile(r'\s*\+').match(s, i)
        if not p or not re.compile(r'\s*@?"').match(s, p.end()): return ''.join(out), i
        i = p.end()

def files(ext):
    return sorted(f for d in ('src/IXMEDEX', 'src/IXMEDEX.Core')
                  for f in glob.glob(d + '/**/*.' + ext, recursive=True) if not re.search(r'/(bin|obj)/', f))

keys, bad = {}, []          # key -> sources it comes from
def add(k, via): keys.setdefault(k, set()).add(via)
for f in files('cs'):
    src = open(f, encoding='utf-8-sig').read()
    line = lambda pos: f + ':' + str(src.count('\n', 0, pos) + 1)
    for via, pat in (('L.T', r'\bL\.T\('), ('Cmd', r'\bCmd\(')):
        for m in re.finditer(pat, src):
            r = literal(src, m.end())
            if r and re.compile(r'\s*[,)]').match(src, r[1]): add(r[0], via)
            # the three pass-throughs: Cmd(pt, ...), ShowShortcuts' L.T(action), TExtension's L.T(key)
            elif via == 'L.T' and not re.compile(r'(pt|action|key)\)').match(src, m.end()): bad.append(line(m.start()))
    b = src.find('Shortcuts =')
    if b >= 0:
        for m in re.finditer(r'\(\s*"[^"]*"\s*,\s*("(?:[^"\\]|\\.)*")\s*\)', src[b:src.index('];', b)]):
            add(literal(m.group(1), 0)[0], 'Shortcuts')
for f in files('xaml'):
    src = open(f, encoding='utf-8-sig').read()
    # XML entities first, then the markup extension's own \ escape; unquoted {local:T Fechar} and
    # the long name {local:TExtension '...'} too
    found = list(re.finditer(r"\{\s*local:T(?:Extension)?\s+(?:'((?:[^'\\]|\\.)*)'|([^'{},=]+?))\s*\}", src))
    for m in found: add(re.sub(r'\\(.)', r'\1', html.unescape(m.group(1) if m.group(1) is not None else m.group(2))), 'XAML')
    if len(found) != len(re.findall(r'\{\s*local:T(?:Extension)?\b', src)): bad.append(f + ': a {local:T ...} not read')

rep = sys.stderr if '--json' in sys.argv else sys.stdout
for via in ('L.T', 'Cmd', 'Shortcuts', 'XAML'):
    print(f'{via}: {sum(via in v for v in keys.values())} keys, {sum(v == {via} for v in keys.values())} only there', file=rep)
print('total:', len(keys), file=rep)
for b_ in bad: print('  key not read (not a plain literal):', b_, file=rep)
missing, behind = {}, False
cats = sorted(glob.glob('src/IXMEDEX.Core/Lang/*.json'))
if not cats: missing = {k: k for k in keys}
for cat in cats:
    have = json.load(open(cat, encoding='utf-8'))
    miss, stale = [k for k in keys if k not in have], [k for k in have if k not in keys]
    print(f'{cat}: {len(have)} entries, {len(miss)} missing, {len(stale)} stale', file=rep)
    behind = behind or bool(miss or stale)
    for k in miss: print('  missing:', json.dumps(k, ensure_ascii=False), file=rep); missing[k] = k
    for k in stale: print('  stale:  ', json.dumps(k, ensure_ascii=False), file=rep)
if '--json' in sys.argv: print(json.dumps(missing, ensure_ascii=False, indent=1))
sys.exit(1 if bad or behind else 0)
