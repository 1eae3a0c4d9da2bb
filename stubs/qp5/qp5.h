// Plain stand-in for Quest's QP5 engine, written from the ManagedQP5 wrapper's calls
// (../../shared/qp5-standin.md is its design). Declarations shared by its four parts.
#pragma once
#include <cstdint>
#include <memory>
#include <string>
#include <vector>
#include <libxml/tree.h>

typedef std::u16string ustr;

// ---- object table: every object is a small positive int handle, 0 means none
struct Obj { virtual ~Obj() {} };
int put(Obj *o);
Obj *at(int h);
void drop(int h);
template <class T> T *get(int h) { return dynamic_cast<T *>(at(h)); }
int refuse(int msg, int h, int ret, const char *why);

// ---- strings: UTF-16 in, UTF-16 out in low memory (a ring of buffers)
ustr in16(intptr_t p);
std::string u8(const ustr &s);
ustr u16(const std::string &s);
int out(const ustr &s);
int out8(const std::string &s);
void *ring_alloc(size_t n);
std::string upper(const ustr &s);
bool ieq(const ustr &a, const ustr &b);
bool read_file(const std::string &path, std::string &data);

extern bool g_indentXml;

// ---- messages
enum { SEV_ERROR = 1, SEV_WARNING = 2, SEV_INFO = 3 };
enum { MT_SYNTAX = 1, MT_FORMATTER = 3, MT_CANNOT_BE_PARSED = 4 };
struct Msg { ustr text; int severity, type; };
struct MsgList : Obj {
  std::vector<Msg> m;
  void add(const std::string &t, int sev, int type) { m.push_back({u16(t), sev, type}); }
  bool errors() const { for (auto &x : m) if (x.severity == SEV_ERROR) return true; return false; }
};
int new_msglist();  // a MsgList's handle
MsgList *msgs(int h);

// ---- shell settings and tokens
struct Settings {
  int lang = 10, ext = 0, piVersion = 33;
  ustr term = u";", delim = u"'", prefix = u":", suffix, escape, batchRe;
  bool commented = false, keepWs = false, ansiQuotes = false, decComma = false, batchIsBatch = false, batchIsTop = false;
};
struct Shell : Obj { Settings s; };
enum Cat { C_KEYWORD, C_IDENT, C_QIDENT, C_STRING, C_NUMBER, C_PARAM, C_OPERATOR, C_PUNCT, C_COMMENT };
enum { CM_BLOCK, CM_DASH, CM_HASH };
struct Tok { int cat, off, len, line, col, sub; bool bad; };
std::vector<Tok> tokenize(const ustr &t, const Settings &s);
bool is_word(const ustr &t, const Tok &k, const char *w);
const char *language_name(int id);

struct Source { ustr text; Settings s; };

// ---- parse info documents (libxml2), shared by XPath iterators and items
struct PiDoc {
  xmlDocPtr doc = nullptr;
  std::vector<xmlNodePtr> tokNode;  // the TOKEN/COMMENT element of each chunk token, or null
  std::shared_ptr<Source> src;
  ~PiDoc() { if (doc) xmlFreeDoc(doc); }
};
enum {
  PI_WITHOUT_NODES = 0x20, PI_WITHOUT_TOKEN_LOCATIONS = 0x40, PI_WITH_UNDELIMITED = 0x80,
  PI_WITH_NODE_LOCATIONS = 0x20000000, PI_DATA_TOKENS = 0x01000000, PI_LANGUAGE_TOKENS = 0x02000000,
  PI_COMMENTS = 0x04000000, PI_WITH_TOKEN_CAT = 0x00800000, PI_EMBEDDED = 0x08000000,
  PI_ALL = PI_DATA_TOKENS | PI_LANGUAGE_TOKENS | PI_COMMENTS | PI_WITH_TOKEN_CAT | PI_WITH_NODE_LOCATIONS
};

struct List : Obj {
  std::shared_ptr<Source> src;
  std::vector<int> chunks;
  int flags = -1;  // ParseInfoFlag set for XPath and pieces; -1: none given
  int piVersion = 33;
  bool canceling = false;
  ~List() { for (int c : chunks) drop(c); }
};
struct Chunk : Obj {
  std::shared_ptr<Source> src;
  int self = 0, list = 0, pos = 0, off = 0, len = 0, termLen = 0, line = 1, col = 1;
  std::vector<Tok> toks;
  int type = 1, subtype = 1, piVersion = 33;
  ustr name;
  int msgs = 0;
  bool parsed = false, parseOk = false;
  std::shared_ptr<PiDoc> xdoc;     // parse info XPath sees
  std::vector<int> pieces;         // handles of the piece list, in token order
  std::vector<int> owned;          // every piece and snippet made for this chunk
  std::vector<std::pair<int, int>> fmap;  // input token offset -> offset in the last formatted text
  ~Chunk() { drop(msgs); for (int h : owned) drop(h); }
};
struct Piece : Obj { int chunk = 0, tok = 0, nextMatch = 0; };
struct Snippet : Obj { int chunk = 0, off = 0, len = 0, line = 0, col = 0, next = 0; };

bool canceled(Chunk *c);
std::shared_ptr<PiDoc> xpath_doc(Chunk *c);
std::string dump_node(xmlNodePtr n);
xmlNodePtr chunk_node(PiDoc *d);

// each part answers its own messages: true when msg is one of its numbers
bool sql_msg(int msg, int h, intptr_t p1, int p2, int &r);
bool xpath_msg(int msg, int h, intptr_t p1, int p2, int &r);
bool format_msg(int msg, int h, intptr_t p1, int p2, int &r);
void format_cleanup();
