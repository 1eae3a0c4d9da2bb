// Plain stand-in for Quest's QP5 engine, written from the ManagedQP5 wrapper's calls.
// This part: tokens, splitting scripts into chunks, chunk types, parsing and its messages,
// parse info XML, chunk lists and chunks, comparing and searching, pieces, snippets, tagging.
#include "qp5.h"
#include <libxml/parser.h>
#include <regex.h>
#include <unistd.h>
#include <algorithm>
#include <cstring>
#include <map>

static const char *cat_names[] = {"keyword", "identifier", "quoted identifier", "string", "number",
                           "parameter", "operator", "punctuation", "comment"};

// ---------------------------------------------------------------- keywords (one table, every language)
static const struct { const char *w; bool reserved; } keywords[] = {
    {"ALL", 1}, {"ALTER", 1}, {"AND", 1}, {"ANY", 1}, {"AS", 1}, {"ASC", 1}, {"BEGIN", 1}, {"BETWEEN", 1},
    {"BODY", 0}, {"BY", 1}, {"CALL", 0}, {"CASE", 1}, {"CHECK", 1}, {"COMMIT", 0}, {"CREATE", 1}, {"CROSS", 0},
    {"DECLARE", 1}, {"DEFAULT", 1}, {"DELETE", 1}, {"DESC", 1}, {"DESCRIBE", 0}, {"DISTINCT", 1}, {"DROP", 1},
    {"ELSE", 1}, {"END", 1}, {"EXCEPT", 1}, {"EXEC", 0}, {"EXECUTE", 0}, {"EXISTS", 1}, {"EXPLAIN", 0},
    {"FOR", 1}, {"FROM", 1}, {"FULL", 0}, {"FUNCTION", 0}, {"GRANT", 1}, {"GROUP", 1}, {"HAVING", 1},
    {"IF", 0}, {"IN", 1}, {"INDEX", 1}, {"INNER", 0}, {"INSERT", 1}, {"INTERSECT", 1}, {"INTO", 1}, {"IS", 1},
    {"JOIN", 1}, {"LEFT", 0}, {"LIKE", 1}, {"LIMIT", 0}, {"LOCK", 1}, {"LOOP", 0}, {"MERGE", 0}, {"MINUS", 1},
    {"NATURAL", 0}, {"NOT", 1}, {"NULL", 1}, {"OF", 1}, {"ON", 1}, {"OR", 1}, {"ORDER", 1}, {"OUTER", 0},
    {"PACKAGE", 0}, {"PLAN", 0}, {"PROCEDURE", 0}, {"REPLACE", 0}, {"RETURN", 0}, {"REVOKE", 1}, {"RIGHT", 0},
    {"ROLLBACK", 0}, {"SAVEPOINT", 0}, {"SELECT", 1}, {"SET", 1}, {"SHOW", 0}, {"TABLE", 1}, {"THEN", 1},
    {"TO", 1}, {"TRUNCATE", 0}, {"UNION", 1}, {"UNIQUE", 1}, {"UPDATE", 1}, {"USING", 0}, {"VALUES", 1},
    {"VIEW", 1}, {"WHEN", 1}, {"WHERE", 1}, {"WITH", 1}, {"WORK", 0}};

static bool is_keyword(const std::string &w) {
  for (auto &k : keywords) if (w == k.w) return true;
  return false;
}

bool is_word(const ustr &t, const Tok &k, const char *w) {
  return (k.cat == C_KEYWORD || k.cat == C_IDENT) && upper(t.substr(k.off, k.len)) == w;
}
static bool is_char(const ustr &t, const Tok &k, char c) { return k.len == 1 && t[k.off] == c && k.cat >= C_OPERATOR; }

// ---------------------------------------------------------------- tokens
static bool digit(char16_t c) { return c >= '0' && c <= '9'; }
static bool word_start(char16_t c) { return (c < 128 && isalpha(c)) || c == '_' || c >= 128; }
static bool word_char(char16_t c) { return word_start(c) || digit(c) || c == '$' || c == '#'; }
static bool space(char16_t c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == '\v'; }

// the line and column of off, scanning on from a known offset, line and column
static void line_col(const ustr &t, int from, int line, int col, int off, int &l, int &c) {
  for (int i = from; i < off; i++)
    if (t[i] == '\n') line++, col = 1;
    else col++;
  l = line, c = col;
}

// the end of a delimited token starting at i with delimiter q (doubled inside), or npos when unterminated
static size_t delimited_end(const ustr &t, size_t i, const ustr &q) {
  size_t j = i + q.size();
  for (;;) {
    size_t e = t.find(q, j);
    if (e == ustr::npos) return e;
    if (t.compare(e + q.size(), q.size(), q) == 0) { j = e + 2 * q.size(); continue; }
    return e + q.size();
  }
}

std::vector<Tok> tokenize(const ustr &t, const Settings &s) {
  static const char *ops2[] = {"<=", ">=", "<>", "!=", "||", ":=", "=>", "**", ".."};
  std::vector<Tok> v;
  size_t i = 0, n = t.size(), scan = 0, ls = 0;
  int line = 1;
  bool mysql = s.lang == 30;
  while (i < n) {
    char16_t c = t[i], d = i + 1 < n ? t[i + 1] : 0;
    if (space(c)) { i++; continue; }
    Tok k{};
    size_t j = i + 1;
    if ((c == '-' && d == '-') || (c == '#' && mysql)) {
      k.cat = C_COMMENT, k.sub = c == '-' ? CM_DASH : CM_HASH;
      j = t.find(u'\n', i);
      if (j == ustr::npos) j = n;
      while (j > i && t[j - 1] == '\r') j--;
    } else if (c == '/' && d == '*') {
      k.cat = C_COMMENT, k.sub = CM_BLOCK;
      j = t.find(u"*/", i + 2);
      j = j == ustr::npos ? (k.bad = true, n) : j + 2;
    } else if ((!s.delim.empty() && t.compare(i, s.delim.size(), s.delim) == 0) || (c == '"' && mysql && !s.ansiQuotes)) {
      k.cat = C_STRING;
      j = delimited_end(t, i, c == '"' && s.delim != u"\"" ? ustr(u"\"") : s.delim);
      if (j == ustr::npos) k.bad = true, j = n;
    } else if (c == '"') {
      k.cat = C_QIDENT;
      j = delimited_end(t, i, u"\"");
      if (j == ustr::npos) k.bad = true, j = n;
    } else if (digit(c) || (c == '.' && digit(d))) {
      k.cat = C_NUMBER;
      j = i;
      while (j < n && digit(t[j])) j++;
      bool point = j < n && t[j] == '.' && !(j + 1 < n && t[j + 1] == '.');            // 1.5 or 1. but not 1..2
      bool comma = j + 1 < n && s.decComma && t[j] == ',' && digit(t[j + 1]);  // 1,5
      if (point || comma) {
        j++;
        while (j < n && digit(t[j])) j++;
      }
      if (j + 1 < n && (t[j] == 'e' || t[j] == 'E') &&
          (digit(t[j + 1]) || ((t[j + 1] == '+' || t[j + 1] == '-') && j + 2 < n && digit(t[j + 2])))) {
        j += 2;
        while (j < n && digit(t[j])) j++;
      }
    } else if (!s.prefix.empty() && t.compare(i, s.prefix.size(), s.prefix) == 0 && i + s.prefix.size() < n &&
               word_char(t[i + s.prefix.size()])) {
      k.cat = C_PARAM;
      j = i + s.prefix.size();
      while (j < n && word_char(t[j])) j++;
    } else if (word_start(c)) {
      j = i;
      while (j < n && word_char(t[j])) j++;
      k.cat = is_keyword(upper(t.substr(i, j - i))) ? C_KEYWORD : C_IDENT;
    } else {
      k.cat = C_OPERATOR;
      for (auto op : ops2)
        if (c == op[0] && d == op[1]) j = i + 2;
      if (j == i + 1 && c < 128 && strchr("(),;.[]{}", c)) k.cat = C_PUNCT;
    }
    k.off = (int)i, k.len = (int)(j - i);
    for (; scan < i; scan++)
      if (t[scan] == '\n') line++, ls = scan + 1;
    k.line = line, k.col = (int)(i - ls) + 1;
    v.push_back(k);
    i = j;
  }
  return v;
}

// ---------------------------------------------------------------- chunk types
static const struct { int id; const char *name; } types[] = {
    {1, "Unknown"}, {3, "BlockComment"}, {4, "DashComment"}, {5, "HashComment"}, {22, "AlterTable"},
    {36, "Block"}, {38, "Call"}, {40, "Commit"}, {50, "CreateFunction"}, {51, "CreateIndex"},
    {57, "CreateProcedure"}, {69, "CreateTable"}, {73, "CreateView"}, {78, "Delete"}, {89, "DropIndex"},
    {107, "DropTable"}, {112, "DropView"}, {113, "Explain"}, {116, "Grant"}, {117, "Insert"},
    {121, "LockTable"}, {123, "Merge"}, {137, "Revoke"}, {138, "Rollback"}, {139, "Savepoint"},
    {140, "Select"}, {141, "Set"}, {145, "TruncateTable"}, {146, "Update"}, {167, "Show"},
    {168, "Describe"}, {203, "ExecuteStmt"}, {288, "CreatePackage"}, {289, "CreatePackageBody"},
    {1030, "Batch"}};

static const struct { const char *words; int id; } kinds[] = {
    {"SELECT", 140}, {"WITH", 140}, {"INSERT", 117}, {"UPDATE", 146}, {"DELETE", 78}, {"MERGE", 123},
    {"CREATE TABLE", 69}, {"CREATE VIEW", 73}, {"CREATE INDEX", 51}, {"CREATE PROCEDURE", 57},
    {"CREATE FUNCTION", 50}, {"CREATE PACKAGE", 288}, {"CREATE PACKAGE BODY", 289}, {"ALTER TABLE", 22},
    {"DROP TABLE", 107}, {"DROP VIEW", 112}, {"DROP INDEX", 89}, {"TRUNCATE TABLE", 145}, {"GRANT", 116},
    {"REVOKE", 137}, {"COMMIT", 40}, {"ROLLBACK", 138}, {"SAVEPOINT", 139}, {"SET", 141}, {"CALL", 38},
    {"EXECUTE", 203}, {"EXEC", 203}, {"BEGIN", 36}, {"DECLARE", 36}, {"EXPLAIN", 113}, {"LOCK TABLE", 121},
    {"SHOW", 167}, {"DESCRIBE", 168}};

static const char *type_name(int id) {
  for (auto &k : types) if (k.id == id) return k.name;
  return nullptr;
}
static std::string friendly(const char *name) {
  std::string r;
  for (const char *p = name; *p; p++) {
    if (p != name && isupper(*p)) r += ' ';
    r += *p;
  }
  return r;
}

// the type of a statement from its leading keywords (OR REPLACE skipped); name set for named kinds
static int classify(const ustr &t, const std::vector<Tok> &toks, ustr &name) {
  std::vector<const Tok *> v;
  for (auto &k : toks)
    if (k.cat != C_COMMENT) v.push_back(&k);
  name.clear();
  if (v.empty()) return toks.empty() ? 1 : toks[0].sub == CM_BLOCK ? 3 : toks[0].sub == CM_DASH ? 4 : 5;
  if (v.size() > 2 && is_word(t, *v[0], "CREATE") && is_word(t, *v[1], "OR") && is_word(t, *v[2], "REPLACE"))
    v.erase(v.begin() + 1, v.begin() + 3);
  int best = 1;
  size_t bestLen = 0;
  for (auto &k : kinds) {
    std::string w = k.words;
    size_t n = 0, p = 0;
    bool ok = true;
    while (ok && p < w.size()) {
      size_t e = w.find(' ', p);
      if (e == std::string::npos) e = w.size();
      ok = n < v.size() && is_word(t, *v[n], w.substr(p, e - p).c_str());
      n++, p = e + 1;
    }
    if (ok && n > bestLen) best = k.id, bestLen = n;
  }
  std::string first = upper(t.substr(v[0]->off, v[0]->len));
  if (bestLen && (first == "CREATE" || first == "ALTER" || first == "DROP" || first == "TRUNCATE")) {
    size_t a = bestLen, b = a;
    auto nm = [&](size_t i) { return i < v.size() && (v[i]->cat == C_IDENT || v[i]->cat == C_QIDENT || v[i]->cat == C_KEYWORD); };
    if (nm(a)) {
      while (b + 2 < v.size() && is_char(t, *v[b + 1], '.') && nm(b + 2)) b += 2;
      name = t.substr(v[a]->off, v[b]->off + v[b]->len - v[a]->off);
    }
  }
  return best;
}

// ---------------------------------------------------------------- splitting
struct Part { int a, b, rawStart, rawEnd; bool batch; };

static bool slash_line(const ustr &t, const Tok &k) {
  if (k.len != 1 || t[k.off] != '/' || k.cat != C_OPERATOR) return false;
  for (int i = k.off - 1; i >= 0 && t[i] != '\n'; i--) if (!space(t[i])) return false;
  for (size_t i = k.off + 1; i < t.size() && t[i] != '\n'; i++) if (!space(t[i])) return false;
  return true;
}

static ustr trim(const ustr &s) {
  size_t a = 0, b = s.size();
  while (a < b && space(s[a])) a++;
  while (b > a && space(s[b - 1])) b--;
  return s.substr(a, b - a);
}

static std::vector<Part> split(const ustr &t, const Settings &s, const std::vector<Tok> &toks) {
  std::vector<Part> parts;
  auto first_tok = [&](int off) {
    return (int)(std::lower_bound(toks.begin(), toks.end(), off, [](const Tok &k, int o) { return k.off < o; }) - toks.begin());
  };
  if (!s.batchRe.empty()) {
    regex_t re;
    if (regcomp(&re, u8(s.batchRe).c_str(), REG_EXTENDED | REG_ICASE) == 0) {
      int start = 0;
      for (size_t ls = 0; ls <= t.size();) {
        size_t le = t.find(u'\n', ls);
        if (le == ustr::npos) le = t.size();
        int before = first_tok((int)ls) - 1;  // the token that may span the line start
        bool inside = before >= 0 && toks[before].off + toks[before].len > (int)ls;
        std::string line = u8(trim(t.substr(ls, le - ls)));
        regmatch_t m;
        if (!inside && !line.empty() && regexec(&re, line.c_str(), 1, &m, 0) == 0 && m.rm_so == 0 && m.rm_eo == (regoff_t)line.size()) {
          parts.push_back({first_tok(start), first_tok((int)ls), start, (int)ls, true});
          start = (int)std::min(le + 1, t.size());
        }
        ls = le + 1;
      }
      parts.push_back({first_tok(start), (int)toks.size(), start, (int)t.size(), true});
      regfree(&re);
      return parts;
    }
  }
  int depth = 0, block = 0, a = 0, rawStart = 0;
  for (int i = 0; i < (int)toks.size();) {
    const Tok &k = toks[i];
    if (is_char(t, k, '(')) depth++;
    if (is_char(t, k, ')')) depth = std::max(0, depth - 1);
    if (is_word(t, k, "BEGIN") || is_word(t, k, "CASE")) block++;
    if (is_word(t, k, "END") && !(i + 1 < (int)toks.size() && (is_word(t, toks[i + 1], "IF") || is_word(t, toks[i + 1], "LOOP"))))
      block = std::max(0, block - 1);
    int consumed = 0;
    if (slash_line(t, k)) consumed = 1, depth = block = 0;
    else if (depth == 0 && block == 0 && k.cat != C_COMMENT && k.cat != C_STRING && k.cat != C_QIDENT &&
             !s.term.empty() && ieq(t.substr(k.off, s.term.size()), s.term)) {
      int end = k.off + (int)s.term.size(), j = i;
      while (j < (int)toks.size() && toks[j].off < end) j++;
      if (toks[j - 1].off + toks[j - 1].len == end) consumed = j - i;
    } else if (s.commented && k.cat == C_COMMENT && k.sub == CM_DASH && trim(t.substr(k.off + 2, k.len - 2)) == s.term)
      consumed = 1;
    if (consumed) {
      parts.push_back({a, i, rawStart, k.off, false});
      i += consumed;
      a = i;
      rawStart = toks[i - 1].off + toks[i - 1].len;
      continue;
    }
    i++;
  }
  parts.push_back({a, (int)toks.size(), rawStart, (int)t.size(), false});
  return parts;
}

static Chunk *copy_chunk(const Chunk *o, int list) {
  Chunk *c = new Chunk;
  c->src = o->src, c->list = list, c->off = o->off, c->len = o->len, c->termLen = o->termLen;
  c->line = o->line, c->col = o->col, c->toks = o->toks, c->type = o->type, c->subtype = o->subtype;
  c->name = o->name, c->piVersion = o->piVersion;
  c->msgs = new_msglist();
  c->self = put(c);
  return c;
}

static int make_list(const ustr &text, const Settings &s) {
  List *L = new List;
  L->src = std::make_shared<Source>(Source{text, s});
  L->piVersion = s.piVersion;
  int lh = put(L);
  const ustr &t = L->src->text;
  std::vector<Tok> toks = tokenize(t, s);
  std::vector<Chunk *> made;
  for (const Part &p : split(t, s, toks)) {
    if (p.a >= p.b) continue;  // blank chunk
    Chunk c0;
    c0.src = L->src;
    c0.toks.assign(toks.begin() + p.a, toks.begin() + p.b);
    c0.off = s.keepWs ? p.rawStart : toks[p.a].off;
    c0.len = (s.keepWs ? p.rawEnd : toks[p.b - 1].off + toks[p.b - 1].len) - c0.off;
    const Tok *ref = p.a > 0 ? &toks[p.a - 1] : nullptr;
    line_col(t, ref ? ref->off : 0, ref ? ref->line : 1, ref ? ref->col : 1, c0.off, c0.line, c0.col);
    c0.subtype = classify(t, c0.toks, c0.name);
    c0.type = p.batch && s.batchIsBatch && !s.batchIsTop ? 1030 : c0.subtype;
    c0.piVersion = s.piVersion;
    made.push_back(copy_chunk(&c0, lh));
  }
  for (size_t i = 0; i < made.size(); i++) {
    int end = made[i]->off + made[i]->len;
    made[i]->termLen = (i + 1 < made.size() ? made[i + 1]->off : (int)t.size()) - end;
    made[i]->pos = (int)i;
    L->chunks.push_back(made[i]->self);
  }
  return lh;
}

// ---------------------------------------------------------------- parsing
bool canceled(Chunk *c) {
  List *L = get<List>(c->list);
  return L && L->canceling;
}
static bool can_be_parsed(Chunk *c) { return c->subtype != 1 && c->subtype != 3 && c->subtype != 4 && c->subtype != 5; }

static void ensure_parsed(Chunk *c) {
  if (c->parsed) return;
  MsgList *m = msgs(c->msgs);
  m->m.clear();
  c->parsed = true;
  const ustr &t = c->src->text;
  if (!can_be_parsed(c)) {
    m->add(std::string("Chunk of type ") + type_name(c->type) + " cannot be parsed", SEV_INFO, MT_CANNOT_BE_PARSED);
    c->parseOk = false;
    return;
  }
  auto at = [](const Tok &k) { return " at line " + std::to_string(k.line) + ", column " + std::to_string(k.col); };
  std::vector<const Tok *> open;
  for (auto &k : c->toks) {
    if (k.bad) m->add(std::string("Syntax error: unterminated ") + (k.cat == C_COMMENT ? "comment" : cat_names[k.cat]) + at(k), SEV_ERROR, MT_SYNTAX);
    if (is_char(t, k, '(')) open.push_back(&k);
    if (is_char(t, k, ')')) {
      if (open.empty()) m->add("Syntax error: unmatched ')'" + at(k), SEV_ERROR, MT_SYNTAX);
      else open.pop_back();
    }
  }
  for (auto k : open) m->add("Syntax error: unclosed '('" + at(*k), SEV_ERROR, MT_SYNTAX);
  c->parseOk = !m->errors();
}

// ---------------------------------------------------------------- parse info
static void set_attr(xmlNodePtr n, const char *a, const std::string &v) { xmlNewProp(n, BAD_CAST a, BAD_CAST v.c_str()); }
static void set_locs(xmlNodePtr n, const Tok &a, const Tok &b) {
  set_attr(n, "line", std::to_string(a.line));
  set_attr(n, "col", std::to_string(a.col));
  set_attr(n, "offset", std::to_string(a.off));
  set_attr(n, "size", std::to_string(b.off + b.len - a.off));
}

static ustr undelimited(const ustr &s, const ustr &q) {
  ustr in = s.size() >= 2 * q.size() && s.compare(s.size() - q.size(), q.size(), q) == 0 ? s.substr(q.size(), s.size() - 2 * q.size()) : s.substr(q.size());
  ustr r;
  for (size_t i = 0; i < in.size(); i++) {
    if (in.compare(i, q.size(), q) == 0 && in.compare(i + q.size(), q.size(), q) == 0) i += q.size();
    r += in[i];
  }
  return r;
}

static xmlDocPtr build_parse_info(Chunk *c, int flags, std::vector<xmlNodePtr> *tokNode) {
  const ustr &t = c->src->text;
  xmlDocPtr doc = xmlNewDoc(BAD_CAST "1.0");
  xmlNodePtr root = xmlNewNode(nullptr, BAD_CAST "PARSEINFO");
  xmlDocSetRootElement(doc, root);
  set_attr(root, "version", std::to_string(c->piVersion));
  set_attr(root, "language", language_name(c->src->s.lang));
  xmlNodePtr ch = xmlNewChild(root, nullptr, BAD_CAST "CHUNK", nullptr), cur = ch;
  set_attr(ch, "type", type_name(c->type));
  if ((flags & PI_WITH_NODE_LOCATIONS) && !c->toks.empty()) {
    Tok whole{0, c->off, c->len, c->line, c->col, 0, false};
    set_locs(ch, whole, whole);
  }
  if (tokNode) tokNode->assign(c->toks.size(), nullptr);
  std::vector<std::pair<xmlNodePtr, const Tok *>> open;
  bool nodes = !(flags & PI_WITHOUT_NODES);
  auto close = [&](const Tok &last) {
    if (flags & PI_WITH_NODE_LOCATIONS) set_locs(open.back().first, *open.back().second, last);
    open.pop_back();
    cur = open.empty() ? ch : open.back().first;
  };
  for (size_t i = 0; i < c->toks.size(); i++) {
    const Tok &k = c->toks[i];
    if (nodes && is_char(t, k, '(')) {
      open.push_back({xmlNewChild(cur, nullptr, BAD_CAST "EXPR", nullptr), &k});
      cur = open.back().first;
    }
    bool data = k.cat >= C_IDENT && k.cat <= C_PARAM;
    int need = k.cat == C_COMMENT ? PI_COMMENTS : data ? PI_DATA_TOKENS : PI_LANGUAGE_TOKENS;
    if (flags & need) {
      xmlNodePtr e = xmlNewTextChild(cur, nullptr, BAD_CAST(k.cat == C_COMMENT ? "COMMENT" : "TOKEN"),
                                     BAD_CAST u8(t.substr(k.off, k.len)).c_str());
      if (k.cat != C_COMMENT && (flags & PI_WITH_TOKEN_CAT)) set_attr(e, "cat", cat_names[k.cat]);
      if (!(flags & PI_WITHOUT_TOKEN_LOCATIONS)) set_locs(e, k, k);
      if ((flags & PI_WITH_UNDELIMITED) && (k.cat == C_STRING || k.cat == C_QIDENT)) {
        ustr q = k.cat == C_QIDENT || t[k.off] == '"' ? ustr(u"\"") : c->src->s.delim;
        set_attr(e, "undelimited_value", u8(undelimited(t.substr(k.off, k.len), q)));
      }
      if (tokNode) (*tokNode)[i] = e;
    }
    if (nodes && is_char(t, k, ')') && !open.empty()) close(k);
  }
  while (!open.empty()) close(c->toks.back());
  return doc;
}

std::string dump_node(xmlNodePtr n) {
  if (n->type == XML_DOCUMENT_NODE) n = xmlDocGetRootElement((xmlDocPtr)n);
  xmlBufferPtr b = xmlBufferCreate();
  xmlNodeDump(b, n->doc, n, 0, g_indentXml ? 1 : 0);
  std::string s((const char *)xmlBufferContent(b), xmlBufferLength(b));
  xmlBufferFree(b);
  return s;
}

// a new piece of the chunk's token tok, freed with the chunk
static Piece *new_piece(Chunk *c, int tok, int &h) {
  Piece *p = new Piece;
  p->chunk = c->self, p->tok = tok;
  h = put(p);
  c->owned.push_back(h);
  return p;
}

std::shared_ptr<PiDoc> xpath_doc(Chunk *c) {
  if (c->xdoc) return c->xdoc;
  List *L = get<List>(c->list);
  auto d = std::make_shared<PiDoc>();
  d->src = c->src;
  d->doc = build_parse_info(c, L && L->flags != -1 ? L->flags : PI_ALL, &d->tokNode);
  c->xdoc = d;
  c->pieces.clear();
  for (size_t i = 0; i < c->toks.size(); i++)
    if (c->toks[i].cat != C_COMMENT && d->tokNode[i]) {
      int h;
      new_piece(c, (int)i, h);
      c->pieces.push_back(h);
    }
  return d;
}

xmlNodePtr chunk_node(PiDoc *d) { return xmlDocGetRootElement(d->doc)->children; }

static std::string chunk_xml(Chunk *c) {
  const ustr &t = c->src->text;
  xmlDocPtr doc = xmlNewDoc(BAD_CAST "1.0");
  xmlNodePtr e = xmlNewNode(nullptr, BAD_CAST "chunk");
  xmlDocSetRootElement(doc, e);
  set_attr(e, "type", type_name(c->type));
  set_attr(e, "subtype", type_name(c->subtype));
  set_attr(e, "name", u8(c->name));
  Tok whole{0, c->off, c->len, c->line, c->col, 0, false};
  set_locs(e, whole, whole);
  set_attr(e, "parsed", c->parsed ? "1" : "0");
  set_attr(e, "messages", std::to_string(msgs(c->msgs)->m.size()));
  xmlNewTextChild(e, nullptr, BAD_CAST "text", BAD_CAST u8(t.substr(c->off, c->len)).c_str());
  xmlNewTextChild(e, nullptr, BAD_CAST "terminator", BAD_CAST u8(t.substr(c->off + c->len, c->termLen)).c_str());
  for (auto &k : c->toks) {
    xmlNodePtr n = xmlNewTextChild(e, nullptr, BAD_CAST "token", BAD_CAST u8(t.substr(k.off, k.len)).c_str());
    set_attr(n, "cat", cat_names[k.cat]);
    set_locs(n, k, k);
  }
  std::string s = dump_node(e);
  xmlFreeDoc(doc);
  return s;
}

static void collect_text(xmlNodePtr n, std::string &r, bool &afterLineComment) {
  for (; n; n = n->next) {
    if (n->type != XML_ELEMENT_NODE) continue;
    if (!xmlStrcmp(n->name, BAD_CAST "TOKEN") || !xmlStrcmp(n->name, BAD_CAST "COMMENT")) {
      xmlChar *s = xmlNodeGetContent(n);
      r += (r.empty() ? "" : afterLineComment ? "\n" : " ") + std::string((const char *)s);
      afterLineComment = !xmlStrcmp(n->name, BAD_CAST "COMMENT") && (s[0] == '#' || !xmlStrncmp(s, BAD_CAST "--", 2));
      xmlFree(s);
    } else
      collect_text(n->children, r, afterLineComment);
  }
}

// ---------------------------------------------------------------- comparing and searching
static bool tok_eq(const ustr &ta, const Tok &a, const ustr &tb, const Tok &b) {
  auto word = [](int c) { return c == C_KEYWORD || c == C_IDENT; };
  if (word(a.cat) && word(b.cat)) return ieq(ta.substr(a.off, a.len), tb.substr(b.off, b.len));
  if (a.cat != b.cat) return false;
  if (a.cat == C_STRING || a.cat == C_NUMBER || a.cat == C_PARAM) return true;
  return ta.compare(a.off, a.len, tb, b.off, b.len) == 0;
}

// the tokens compared: comments left out with IgnoreComments, a trailing terminator dropped
static std::vector<Tok> compared(const std::vector<Tok> &v, const ustr &t, const Settings &s, bool noComments) {
  std::vector<Tok> r;
  for (auto &k : v)
    if (!(noComments && k.cat == C_COMMENT)) r.push_back(k);
  if (!r.empty() && r.back().cat != C_COMMENT && ieq(t.substr(r.back().off, r.back().len), s.term)) r.pop_back();
  return r;
}

static int match_list(Chunk *c, const std::vector<int> &tokIdx) {
  int first = 0;
  Piece *prev = nullptr;
  for (int i : tokIdx) {
    int h;
    Piece *p = new_piece(c, i, h);
    (prev ? prev->nextMatch : first) = h;
    prev = p;
  }
  return first;
}

// a UTF-8 copy of t with, for each byte, the UTF-16 offset it starts at
static std::string utf8_map(const ustr &t, std::vector<int> &map) {
  std::string r;
  map.clear();
  for (size_t i = 0; i < t.size(); i++) {
    bool pair = t[i] >= 0xd800 && t[i] < 0xdc00 && i + 1 < t.size();
    std::string b = u8(t.substr(i, pair ? 2 : 1));
    for (size_t k = 0; k < b.size(); k++) map.push_back((int)i);
    r += b;
    if (pair) i++;
  }
  map.push_back((int)t.size());
  return r;
}

static bool compile(Chunk *c, intptr_t p1, regex_t &re) {
  if (regcomp(&re, u8(in16(p1)).c_str(), REG_EXTENDED | REG_ICASE) == 0) return true;
  ensure_parsed(c);
  msgs(c->msgs)->add("Syntax error: invalid regular expression '" + u8(in16(p1)) + "'", SEV_ERROR, MT_SYNTAX);
  return false;
}

static int snippets(Chunk *c, intptr_t p1, bool noComments) {
  regex_t re;
  if (!compile(c, p1, re)) return 0;
  const ustr &src = c->src->text;
  ustr text = src.substr(c->off, c->len);
  if (noComments)
    for (auto &k : c->toks)
      if (k.cat == C_COMMENT) std::fill(text.begin() + (k.off - c->off), text.begin() + (k.off - c->off + k.len), u' ');
  std::vector<int> map;
  std::string s = utf8_map(text, map);
  int first = 0;
  Snippet *prev = nullptr;
  regmatch_t m;
  for (size_t pos = 0; pos <= s.size() && regexec(&re, s.c_str() + pos, 1, &m, pos ? REG_NOTBOL : 0) == 0;) {
    size_t so = pos + m.rm_so, eo = pos + m.rm_eo;
    Snippet *n = new Snippet;
    n->chunk = c->self, n->off = c->off + map[so], n->len = map[eo] - map[so];
    line_col(src, c->off, c->line, c->col, n->off, n->line, n->col);
    int h = put(n);
    c->owned.push_back(h);
    (prev ? prev->next : first) = h;
    prev = n;
    pos = eo > so ? eo : eo + 1;
    while (pos < s.size() && map[pos] == map[pos - 1]) pos++;
  }
  regfree(&re);
  return first;
}

// ---------------------------------------------------------------- tagging
static std::string tag_sql(const ustr &t, const Settings &s, int style) {
  static const char *html[] = {"#0000FF", nullptr, nullptr, "#FF0000", "#800080", "#808000", nullptr, nullptr, "#008000"};
  static const int rtf[] = {1, 0, 0, 2, 3, 4, 0, 0, 5};
  std::vector<Tok> toks = tokenize(t, s);
  std::string r = style == 2 ? "{\\rtf1\\ansi{\\colortbl ;\\red0\\green0\\blue255;\\red255\\green0\\blue0;"
                               "\\red128\\green0\\blue128;\\red128\\green128\\blue0;\\red0\\green128\\blue0;}\n"
                             : "";
  auto esc = [&](const ustr &x) {
    std::string o;
    for (char16_t ch : x) {
      if (style == 2) {
        if (ch == '\\' || ch == '{' || ch == '}') o += '\\', o += (char)ch;
        else if (ch == '\n') o += "\\par\n";
        else if (ch == '\r') continue;
        else if (ch > 127) o += "\\u" + std::to_string((int16_t)ch) + "?";
        else o += (char)ch;
      } else if (ch == '&') o += "&amp;";
      else if (ch == '<') o += "&lt;";
      else if (ch == '>') o += "&gt;";
      else o += u8(ustr(1, ch));
    }
    return o;
  };
  size_t pos = 0;
  for (auto &k : toks) {
    r += esc(t.substr(pos, k.off - pos));
    std::string x = esc(t.substr(k.off, k.len));
    if (style == 2 && rtf[k.cat]) r += "\\cf" + std::to_string(rtf[k.cat]) + " " + x + "\\cf0 ";
    else if (style != 2 && html[k.cat]) r += std::string("<font color=\"") + html[k.cat] + "\">" + x + "</font>";
    else r += x;
    pos = k.off + k.len;
  }
  r += esc(t.substr(pos));
  return style == 2 ? r + "}" : r;
}

static const struct { int bit; const char *name; } flag_names[] = {
    {PI_WITHOUT_NODES, "WithoutNodes"}, {PI_WITHOUT_TOKEN_LOCATIONS, "WithoutTokenLocations"},
    {PI_WITH_UNDELIMITED, "WithUndelimitedValues"}, {PI_WITH_NODE_LOCATIONS, "WithNodeLocations"},
    {PI_DATA_TOKENS, "DataTokens"}, {PI_LANGUAGE_TOKENS, "LanguageTokens"}, {PI_COMMENTS, "Comments"},
    {PI_WITH_TOKEN_CAT, "WithTokenCat"}, {PI_EMBEDDED, "EmbeddedSqlInfo"}};

static int flags_used(const std::string &e) {
  int r = 0;
  auto has = [&](const char *w) { return e.find(w) != std::string::npos; };
  if (has("TOKEN")) r |= PI_DATA_TOKENS | PI_LANGUAGE_TOKENS;
  if (has("COMMENT")) r |= PI_COMMENTS;
  if (has("@cat")) r |= PI_WITH_TOKEN_CAT;
  if (has("@undelimited_value")) r |= PI_WITH_UNDELIMITED;
  if (has("EXPR") || has("@line") || has("@col") || has("@offset") || has("@size")) r |= PI_WITH_NODE_LOCATIONS;
  return r;
}

// ---------------------------------------------------------------- messages
static bool catalog_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5063: case 5064:
      r = type_name((int)p1) ? out8(msg == 5064 ? type_name((int)p1) : friendly(type_name((int)p1))) : -1;
      return true;
    case 5065: {
      std::string n = u8(in16(p1));
      r = 0;
      for (auto &k : types) if (strcasecmp(k.name, n.c_str()) == 0) r = k.id;
      return true;
    }
    case 5350: {
      std::string s;
      for (auto &f : flag_names) if (p1 & f.bit) s += (s.empty() ? "" : "|") + std::string(f.name);
      r = out8(s.empty() ? "Nil" : s);
      return true;
    }
    case 5360: r = flags_used(u8(in16(p1))); return true;
    case 5124: {
      std::string x = u8(in16(p1)), s;
      xmlDocPtr d = xmlReadMemory(x.data(), (int)x.size(), nullptr, "UTF-8", XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
      bool afterLineComment = false;
      if (d) collect_text(d->children, s, afterLineComment), xmlFreeDoc(d);
      r = out8(s);
      return true;
    }
  }
  return false;
}

static bool shell_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5164: case 5165: case 5166: case 5167: case 5117: case 5119: case 5524: break;
    default: return false;
  }
  Shell *sh = get<Shell>(h);
  if (!sh) { r = refuse(msg, h, msg == 5165 || msg == 5117 || msg == 5119 ? 0 : -1, "not a shell"); return true; }
  std::string s;
  switch (msg) {
    case 5164:
      for (auto &k : keywords) if (k.reserved || p1 != 1) s += (s.empty() ? "" : "\n") + std::string(k.w);
      r = out8(s);
      break;
    case 5165: {
      int *a = (int *)ring_alloc(sizeof(types) / sizeof(types[0]) * sizeof(int) + sizeof(int)), n = 0;
      for (auto &k : types) a[n++] = k.id;
      a[n] = 0;
      r = (int)(intptr_t)a;
      break;
    }
    case 5166: case 5167:
      for (auto &k : types) s += (s.empty() ? "" : "\n") + (msg == 5166 ? std::string(k.name) : friendly(k.name));
      r = out8(s);
      break;
    case 5117: r = make_list(in16(p1), sh->s); break;
    case 5119: {
      std::string data;
      if (!read_file(u8(in16(p1)), data)) { r = 0; break; }
      if (data.compare(0, 3, "\xEF\xBB\xBF") == 0) data.erase(0, 3);
      r = make_list(u16(data), sh->s);
      break;
    }
    case 5524: r = out8(tag_sql(in16(p1), sh->s, p2)); break;
  }
  return true;
}

static bool list_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5234: case 5233: case 5201: case 5261: case 5221: case 5262: case 5161: case 5026: case 5027: case 5202: break;
    default: return false;
  }
  List *L = get<List>(h);
  if (!L) { r = refuse(msg, h, 0, "not a chunk list"); return true; }
  r = 1;
  switch (msg) {
    case 5234: r = (int)L->chunks.size(); break;
    case 5233: r = L->src->s.lang; break;
    case 5201: r = L->chunks.empty() ? 0 : L->chunks[0]; break;
    case 5261: r = L->piVersion; break;
    case 5221:
      if (p1 != 32 && p1 != 33) { r = 0; break; }
      L->piVersion = (int)p1;
      for (int c : L->chunks) get<Chunk>(c)->piVersion = (int)p1, get<Chunk>(c)->xdoc.reset();
      break;
    case 5262:
      L->flags = (int)p1;
      for (int c : L->chunks) get<Chunk>(c)->xdoc.reset();
      break;
    case 5161: {
      List *F = new List;
      F->src = L->src, F->flags = L->flags, F->piVersion = L->piVersion;
      r = put(F);
      for (int ch : L->chunks) {
        Chunk *c = get<Chunk>(ch);
        if (c->off < p1 + p2 && p1 < c->off + c->len) {
          Chunk *f = copy_chunk(c, r);
          f->pos = (int)F->chunks.size();
          F->chunks.push_back(f->self);
        }
      }
      break;
    }
    case 5026: L->canceling = true; break;
    case 5027: L->canceling = false; break;
    case 5202: drop(h); break;
  }
  return true;
}

static bool chunk_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  static const int strings[] = {5321, 5332, 5333, 5313, 5345};
  switch (msg) {
    case 5321: case 5332: case 5315: case 5326: case 5333: case 5324: case 5341: case 5342: case 5343:
    case 5344: case 5301: case 5336: case 5397: case 5337: case 5308: case 5425: case 5260: case 5312:
    case 5313: case 5271: case 5345: case 5378: case 5374: case 5377: case 5376: case 5375: case 5395:
    case 5331: case 5330: case 5305: break;
    default: return false;
  }
  Chunk *c = get<Chunk>(h);
  if (!c) {
    r = refuse(msg, h, std::find(std::begin(strings), std::end(strings), msg) != std::end(strings) ? -1 : 0, "not a chunk");
    return true;
  }
  const ustr &t = c->src->text;
  bool noComments = p2 & 1;
  switch (msg) {
    case 5321: r = out(t.substr(c->off, c->len)); break;
    case 5332: r = out(t.substr(c->off + c->len, c->termLen)); break;
    case 5315: r = c->type; break;
    case 5326: r = c->subtype; break;
    case 5333: r = out(c->name); break;
    case 5324: r = c->src->s.lang; break;
    case 5341: r = c->line; break;
    case 5342: r = c->col; break;
    case 5343: r = c->off; break;
    case 5344: r = c->len; break;
    case 5301: {
      List *L = get<List>(c->list);
      r = c->pos + 1 < (int)L->chunks.size() ? L->chunks[c->pos + 1] : 0;
      break;
    }
    case 5336:
      if (canceled(c)) { r = 0; break; }
      c->parsed = false;
      ensure_parsed(c);
      r = c->parseOk;
      break;
    case 5397: r = can_be_parsed(c); break;
    case 5337: ensure_parsed(c); r = (int)msgs(c->msgs)->m.size(); break;
    case 5308: ensure_parsed(c); r = c->msgs; break;
    case 5425: ensure_parsed(c); r = msgs(c->msgs)->errors(); break;
    case 5260: r = c->piVersion; break;
    case 5312: r = p1 == 32 || p1 == 33 ? (c->piVersion = (int)p1, c->xdoc.reset(), 1) : 0; break;
    case 5313: case 5271: {
      if (canceled(c)) { r = msg == 5313 ? -1 : 0; break; }
      xmlDocPtr d = build_parse_info(c, (int)p1, nullptr);
      std::string s = dump_node(xmlDocGetRootElement(d));
      xmlFreeDoc(d);
      r = msg == 5313 ? out8(s) : write(p2, s.data(), s.size()) == (ssize_t)s.size();
      break;
    }
    case 5345: r = out8(chunk_xml(c)); break;
    case 5378: case 5374: {
      std::vector<Tok> other;
      ustr text;
      const ustr *ot = &text;
      if (msg == 5378) {
        Chunk *o = get<Chunk>((int)p1);
        if (!o) { r = refuse(msg, (int)p1, 0, "not a chunk"); break; }
        other = o->toks, ot = &o->src->text;
      } else
        text = in16(p1), other = tokenize(text, c->src->s);
      std::vector<Tok> a = compared(c->toks, t, c->src->s, noComments), b = compared(other, *ot, c->src->s, noComments);
      bool eq = a.size() == b.size();
      for (size_t i = 0; eq && i < a.size(); i++) eq = tok_eq(t, a[i], *ot, b[i]);
      r = eq;
      break;
    }
    case 5377: {
      Piece *p = get<Piece>((int)p1);
      Chunk *pc = p ? get<Chunk>(p->chunk) : nullptr;
      if (!pc) { r = refuse(msg, (int)p1, 0, "not a piece"); break; }
      std::vector<int> found;
      for (size_t i = 0; i < c->toks.size(); i++)
        if (c->toks[i].cat != C_COMMENT && tok_eq(t, c->toks[i], pc->src->text, pc->toks[p->tok])) found.push_back((int)i);
      r = match_list(c, found);
      break;
    }
    case 5376: {
      Chunk *o = get<Chunk>((int)p1);
      if (!o) { r = refuse(msg, (int)p1, 0, "not a chunk"); break; }
      std::vector<Tok> pat = compared(o->toks, o->src->text, o->src->s, noComments);
      std::vector<int> idx, found;
      for (size_t i = 0; i < c->toks.size(); i++)
        if (!(noComments && c->toks[i].cat == C_COMMENT)) idx.push_back((int)i);
      for (size_t i = 0; !pat.empty() && i + pat.size() <= idx.size(); i++) {
        bool eq = true;
        for (size_t k = 0; eq && k < pat.size(); k++) eq = tok_eq(t, c->toks[idx[i + k]], o->src->text, pat[k]);
        if (eq) found.push_back(idx[i]);
      }
      r = match_list(c, found);
      break;
    }
    case 5375: {
      regex_t re;
      if (!compile(c, p1, re)) { r = 0; break; }
      std::vector<int> found;
      for (size_t i = 0; i < c->toks.size(); i++)
        if (c->toks[i].cat != C_COMMENT && regexec(&re, u8(t.substr(c->toks[i].off, c->toks[i].len)).c_str(), 0, nullptr, 0) == 0)
          found.push_back((int)i);
      regfree(&re);
      r = match_list(c, found);
      break;
    }
    case 5395: r = snippets(c, p1, noComments); break;
    case 5331: r = (xpath_doc(c), (int)c->pieces.size()); break;
    case 5330: r = (xpath_doc(c), c->pieces.empty() ? 0 : c->pieces[0]); break;
    case 5305:
      c->parsed = false, c->parseOk = false, c->xdoc.reset(), c->fmap.clear();
      msgs(c->msgs)->m.clear();
      r = 1;
      break;
  }
  return true;
}

static bool piece_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  if (msg == 5701 || msg == 5379) {
    Piece *p = get<Piece>(h);
    Chunk *c = p ? get<Chunk>(p->chunk) : nullptr;
    if (!c) { r = refuse(msg, h, 0, "not a piece"); return true; }
    r = msg == 5379 ? p->nextMatch : 0;
    if (msg == 5701) {
      xpath_doc(c);
      for (int q : c->pieces)
        if (get<Piece>(q)->tok > p->tok) { r = q; break; }
    }
    return true;
  }
  if (msg >= 5791 && msg <= 5797 && msg != 5796) {
    Snippet *s = get<Snippet>(h);
    Chunk *c = s ? get<Chunk>(s->chunk) : nullptr;
    if (!c) { r = refuse(msg, h, msg == 5795 ? -1 : 0, "not a snippet"); return true; }
    r = msg == 5791 ? s->line : msg == 5792 ? s->col : msg == 5793 ? s->off : msg == 5794 ? s->len
      : msg == 5797 ? s->next : out(c->src->text.substr(s->off, s->len));
    return true;
  }
  return false;
}

bool sql_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  return catalog_msg(msg, h, p1, p2, r) || shell_msg(msg, h, p1, p2, r) || list_msg(msg, h, p1, p2, r) ||
         chunk_msg(msg, h, p1, p2, r) || piece_msg(msg, h, p1, p2, r);
}
