// Plain stand-in for Quest's QP5 engine, written from the ManagedQP5 wrapper's calls.
// This part: formatters and their options (XML and INI forms), formatting chunks, offset
// mapping, and the options GUI, which holds the options and draws no window.
#include "qp5.h"
#include <libxml/parser.h>
#include <strings.h>
#include <fstream>
#include <sstream>

static const char *case_names[] = {"Upper", "Lower", "Unchanged"};
enum { UPPER, LOWER, UNCHANGED };
struct Opts { int kw = UPPER, id = UNCHANGED, indent = 2; };
struct Formatter : Obj {
  Opts o;
  int nl = 0, msgs = new_msglist();
  bool caseOnly = false;
  ~Formatter() { drop(msgs); }
};
struct OptGui : Obj {
  Opts o;
  ustr example, control;
  bool modified = false;
  int lang = 10, ext = 0;
};

static int g_builtin = 0, g_caseonly = 0;
void format_cleanup() { g_builtin = g_caseonly = 0; }
static int builtin_formatter() {
  if (!get<Formatter>(g_builtin)) g_builtin = put(new Formatter);
  return g_builtin;
}
static int caseonly_formatter() {
  if (!get<Formatter>(g_caseonly)) {
    Formatter *f = new Formatter;
    f->caseOnly = true;
    g_caseonly = put(f);
  }
  return g_caseonly;
}

// ---------------------------------------------------------------- options
static void set_opt(Opts &o, const std::string &name, const std::string &value, MsgList *m) {
  auto warn = [&](const std::string &t) { if (m) m->add(t, SEV_WARNING, MT_FORMATTER); };
  if (!strcasecmp(name.c_str(), "KeywordCase") || !strcasecmp(name.c_str(), "IdentifierCase")) {
    int k = -1;
    for (int i = 0; i < 3; i++) if (!strcasecmp(value.c_str(), case_names[i])) k = i;
    if (k < 0) return warn("Bad value '" + value + "' for option " + name);
    (strcasecmp(name.c_str(), "KeywordCase") ? o.id : o.kw) = k;
  } else if (!strcasecmp(name.c_str(), "IndentSize")) {
    char *e;
    long v = strtol(value.c_str(), &e, 10);
    if (value.empty() || *e || v < 0 || v > 16) return warn("Bad value '" + value + "' for option " + name);
    o.indent = (int)v;
  } else
    warn("Unknown option '" + name + "'");
}

static bool load_xml(Opts &o, const std::string &x, bool reset, MsgList *m) {
  xmlDocPtr d = xmlReadMemory(x.data(), (int)x.size(), nullptr, "UTF-8", XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
  if (!d) {
    if (m) m->add("Malformed options XML", SEV_ERROR, MT_FORMATTER);
    return false;
  }
  if (reset) o = Opts();
  for (xmlNodePtr n = xmlDocGetRootElement(d)->children; n; n = n->next)
    if (n->type == XML_ELEMENT_NODE && !xmlStrcmp(n->name, BAD_CAST "Option")) {
      xmlChar *name = xmlGetProp(n, BAD_CAST "name"), *value = xmlGetProp(n, BAD_CAST "value");
      set_opt(o, name ? (const char *)name : "", value ? (const char *)value : "", m);
      xmlFree(name), xmlFree(value);
    }
  xmlFreeDoc(d);
  return true;
}

static std::string opts_xml(const Opts &o) {
  return std::string("<Options><Option name=\"KeywordCase\" value=\"") + case_names[o.kw] +
         "\"/><Option name=\"IdentifierCase\" value=\"" + case_names[o.id] +
         "\"/><Option name=\"IndentSize\" value=\"" + std::to_string(o.indent) + "\"/></Options>";
}

static std::string opts_ini(const Opts &o) {
  return std::string("KeywordCase=") + case_names[o.kw] + "\nIdentifierCase=" + case_names[o.id] +
         "\nIndentSize=" + std::to_string(o.indent) + "\n";
}

static std::string strip(const std::string &s) {
  size_t a = s.find_first_not_of(" \t\r"), b = s.find_last_not_of(" \t\r");
  return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}

static bool load_ini(Opts &o, const std::string &path, bool reset, MsgList *m) {
  std::string data, line;
  if (!read_file(path, data)) {
    if (m) m->add("Cannot read options file '" + path + "'", SEV_ERROR, MT_FORMATTER);
    return false;
  }
  if (reset) o = Opts();
  std::istringstream in(data);
  bool inside = false;
  while (std::getline(in, line)) {
    line = strip(line);
    if (!line.empty() && line[0] == '[') inside = line == "[Formatter]";
    else if (inside && line.find('=') != std::string::npos)
      set_opt(o, strip(line.substr(0, line.find('='))), strip(line.substr(line.find('=') + 1)), m);
  }
  return true;
}

// writes section [name] with body into the INI file, keeping the file's other sections
static bool store_ini(const std::string &path, const std::string &name, const std::string &body) {
  std::string data, line, kept;
  read_file(path, data);
  std::istringstream in(data);
  bool inside = false;
  while (std::getline(in, line)) {
    std::string s = strip(line);
    if (!s.empty() && s[0] == '[') inside = s == "[" + name + "]";
    if (!inside) kept += line + "\n";
  }
  std::ofstream f(path, std::ios::binary | std::ios::trunc);
  f << kept << "[" << name << "]\n" << body;
  return (bool)f;
}

// ---------------------------------------------------------------- formatting
static ustr cased(ustr s, int mode) {
  for (auto &c : s)
    if (c < 128) c = mode == UPPER ? toupper(c) : mode == LOWER ? tolower(c) : c;
  return s;
}

static bool modifier(const ustr &t, const Tok &k) {
  for (auto w : {"LEFT", "RIGHT", "FULL", "INNER", "OUTER", "CROSS", "NATURAL"})
    if (is_word(t, k, w)) return true;
  return false;
}

// whether token i begins a clause line: SELECT, FROM, WHERE, GROUP BY, ORDER BY, HAVING, set
// operators, VALUES, SET, and each JOIN (from its first modifier)
static bool starts_clause(const ustr &t, const std::vector<Tok> &v, size_t i) {
  const Tok &k = v[i];
  if (k.cat != C_KEYWORD) return false;
  for (auto w : {"SELECT", "FROM", "WHERE", "HAVING", "UNION", "INTERSECT", "MINUS", "EXCEPT", "VALUES", "SET"})
    if (is_word(t, k, w)) return true;
  if ((is_word(t, k, "GROUP") || is_word(t, k, "ORDER")) && i + 1 < v.size() && is_word(t, v[i + 1], "BY")) return true;
  if (i > 0 && modifier(t, v[i - 1])) return false;
  size_t j = i;
  while (j < v.size() && modifier(t, v[j])) j++;
  return j < v.size() && is_word(t, v[j], "JOIN");
}

static ustr format(Chunk *c, Formatter *f) {
  const ustr &t = c->src->text;
  ustr r;
  c->fmap.clear();
  if (f->caseOnly) {
    r = t.substr(c->off, c->len);
    for (auto &k : c->toks) {
      if (k.cat == C_KEYWORD || k.cat == C_IDENT)
        r.replace(k.off - c->off, k.len, cased(t.substr(k.off, k.len), k.cat == C_KEYWORD ? f->o.kw : f->o.id));
      c->fmap.push_back({k.off, k.off - c->off});
    }
  } else {
    ustr nl = f->nl == 1 ? u"\r\n" : f->nl == 2 ? u"\r" : u"\n";
    int depth = 0;
    bool newline = false;
    for (size_t i = 0; i < c->toks.size(); i++) {
      const Tok &k = c->toks[i];
      ustr w = t.substr(k.off, k.len);
      if (k.cat == C_KEYWORD || k.cat == C_IDENT) w = cased(w, k.cat == C_KEYWORD ? f->o.kw : f->o.id);
      if (i > 0) {
        const Tok &p = c->toks[i - 1];
        bool tight = (p.cat == C_PUNCT && (t[p.off] == '(' || t[p.off] == '.')) ||
                     (k.cat == C_PUNCT && (w == u")" || w == u"," || w == u";" || w == u"."));
        if (newline || starts_clause(t, c->toks, i)) r += nl + ustr(depth * f->o.indent, u' ');
        else if (!tight) r += u' ';
      }
      c->fmap.push_back({k.off, (int)r.size()});
      r += w;
      if (k.cat == C_PUNCT && w == u"(") depth++;
      if (k.cat == C_PUNCT && w == u")" && depth > 0) depth--;
      newline = k.cat == C_COMMENT && k.sub != CM_BLOCK;
    }
  }
  c->fmap.push_back({c->off + c->len, (int)r.size()});
  return r;
}

// ---------------------------------------------------------------- messages
static bool optgui_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5040: {
      OptGui *g = new OptGui;
      g->lang = p2 & 0xffff, g->ext = p2 & ~0xffff;
      r = put(g);
      return true;
    }
    case 5073: case 5072: case 5070: case 5071: case 5078: case 5079: case 5074: case 5075: case 5077:
    case 5047: case 5083: case 5085: case 5084: case 5041: break;
    default: return false;
  }
  OptGui *g = get<OptGui>(h);
  if (!g) { r = refuse(msg, h, msg == 5073 || msg == 5070 || msg == 5078 ? -1 : 0, "not an options GUI"); return true; }
  std::string path = u8(in16(p1));
  r = 1;
  switch (msg) {
    case 5073: r = out8(opts_xml(g->o)); break;
    case 5072: r = load_xml(g->o, u8(in16(p1)), true, nullptr); break;
    case 5070: r = out(g->example); break;
    case 5071: g->example = in16(p1); break;
    case 5078: r = out(g->control); break;
    case 5079: g->control = in16(p1); break;
    case 5074: r = g->modified; break;
    case 5075: g->modified = false; break;
    case 5077: g->o = Opts(), g->modified = true; break;
    case 5047: r = 0; break;
    case 5083: r = load_ini(g->o, path, true, nullptr) && (g->modified = true); break;
    case 5085: r = store_ini(path, "Formatter", opts_ini(g->o)); break;
    case 5084: r = store_ini(path, "Settings", "ExampleSettings=" + u8(g->example) + "\nControlSettings=" + u8(g->control) + "\n"); break;
    case 5041: drop(h); break;
  }
  return true;
}

bool format_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  if (optgui_msg(msg, h, p1, p2, r)) return true;
  switch (msg) {
    case 5051: r = builtin_formatter(); return true;
    case 5032: r = caseonly_formatter(); return true;
    case 5314: case 5238: case 5239: {
      Chunk *c = get<Chunk>(h);
      Formatter *f = get<Formatter>(msg == 5314 ? (int)p1 : builtin_formatter());
      if (!c || !f) { r = refuse(msg, h, msg == 5314 ? -1 : 0, "not a chunk and a formatter"); return true; }
      if (canceled(c)) { r = msg == 5314 ? -1 : 0; return true; }
      if (msg == 5314) { r = out(format(c, f)); return true; }
      if (c->fmap.empty()) format(c, f);
      size_t i = 0;
      if (msg == 5238) while (i < c->toks.size() && c->toks[i].off + c->toks[i].len <= p1) i++;
      else while (i < c->toks.size() && c->fmap[i].second + c->toks[i].len <= p1) i++;
      r = msg == 5238 ? c->fmap[i].second : c->fmap[i].first;
      return true;
    }
    case 5055: case 5052: case 5319: case 5451: case 5450: case 5452: case 5061: break;
    default: return false;
  }
  Formatter *f = get<Formatter>(h);
  if (!f) { r = refuse(msg, h, 0, "not a formatter"); return true; }
  MsgList *m = msgs(f->msgs);
  switch (msg) {
    case 5055: m->m.clear(); r = load_xml(f->o, u8(in16(p1)), p2 == 0, m); break;
    case 5052: m->m.clear(); r = load_ini(f->o, u8(in16(p1)), p2 == 0, m); break;
    case 5319: f->nl = (int)p1; r = 1; break;
    case 5451: r = (int)m->m.size(); break;
    case 5450: r = f->msgs; break;
    case 5452: r = m->errors(); break;
    case 5061: if (h != g_builtin && h != g_caseonly) drop(h); r = 1; break;
  }
  return true;
}
