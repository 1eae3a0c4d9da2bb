// Plain stand-in for Quest's QP5 engine, written from the ManagedQP5 wrapper's calls.
// This part: the object table, the low-memory ring of returned strings, the entry point
// QP5Proc16 with tracing and refusals, and the process and shell messages.
#include "qp5.h"
#include <libxml/parser.h>
#include <libxml/xmlversion.h>
#include <sys/mman.h>
#include <chrono>
#include <cstdio>
#include <cstring>
#include <fstream>
#include <map>
#include <mutex>
#include <sstream>
#include <typeinfo>

// ---------------------------------------------------------------- object table
static std::vector<Obj *> table(1, nullptr);

int put(Obj *o) { table.push_back(o); return (int)table.size() - 1; }
Obj *at(int h) { return h > 0 && h < (int)table.size() ? table[h] : nullptr; }
void drop(int h) {
  Obj *o = at(h);
  if (!o) return;
  table[h] = nullptr;
  delete o;
}
int new_msglist() { return put(new MsgList); }
MsgList *msgs(int h) { return get<MsgList>(h); }

// ---------------------------------------------------------------- strings
// Returned strings live below 2 GiB, so that the wrapper's (ushort*)int keeps the address.
static void *lowmap(size_t n) {
  static uintptr_t hint = 0x20000000;
  for (int i = 0; i < 64; i++) {
    void *p = mmap((void *)hint, n, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) return nullptr;
    uintptr_t a = (uintptr_t)p;
    if (a + n < 0x7fff0000u) {
      hint = (a + n + 0xffff) & ~(uintptr_t)0xffff;
      if (hint > 0x70000000) hint = 0x20000000;
      return p;
    }
    munmap(p, n);  // the kernel put it high: try the next low address
    hint += 0x1000000;
    if (hint > 0x70000000) hint = 0x20000000;
  }
  return nullptr;
}

struct Slot { void *p; size_t n; };
static Slot ring[16];
static int ringPos;

void *ring_alloc(size_t n) {
  Slot &s = ring[ringPos];
  ringPos = (ringPos + 1) % 16;
  if (s.p) munmap(s.p, s.n);
  s.n = (n + 4095) & ~(size_t)4095;
  s.p = lowmap(s.n);
  return s.p;
}

int out(const ustr &s) {
  char16_t *p = (char16_t *)ring_alloc((s.size() + 1) * 2);
  if (!p) return -1;
  memcpy(p, s.data(), s.size() * 2);
  p[s.size()] = 0;
  return (int)(intptr_t)p;
}
int out8(const std::string &s) { return out(u16(s)); }

ustr in16(intptr_t p) { return p ? ustr((const char16_t *)p) : ustr(); }

std::string u8(const ustr &s) {
  std::string r;
  for (size_t i = 0; i < s.size(); i++) {
    uint32_t c = s[i];
    if (c >= 0xd800 && c < 0xdc00 && i + 1 < s.size() && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
      c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
    if (c < 0x80) r += (char)c;
    else if (c < 0x800) { r += (char)(0xc0 | c >> 6); r += (char)(0x80 | (c & 0x3f)); }
    else if (c < 0x10000) { r += (char)(0xe0 | c >> 12); r += (char)(0x80 | (c >> 6 & 0x3f)); r += (char)(0x80 | (c & 0x3f)); }
    else { r += (char)(0xf0 | c >> 18); r += (char)(0x80 | (c >> 12 & 0x3f)); r += (char)(0x80 | (c >> 6 & 0x3f)); r += (char)(0x80 | (c & 0x3f)); }
  }
  return r;
}

ustr u16(const std::string &s) {
  ustr r;
  for (size_t i = 0; i < s.size();) {
    unsigned char b = s[i];
    uint32_t c;
    int n = b < 0x80 ? 0 : b >= 0xf0 ? 3 : b >= 0xe0 ? 2 : b >= 0xc0 ? 1 : 0;
    c = n == 0 ? b : n == 1 ? b & 0x1f : n == 2 ? b & 0x0f : b & 0x07;
    i++;
    for (int k = 0; k < n && i < s.size(); k++, i++) c = c << 6 | (s[i] & 0x3f);
    if (c >= 0x10000) { c -= 0x10000; r += (char16_t)(0xd800 + (c >> 10)); r += (char16_t)(0xdc00 + (c & 0x3ff)); }
    else r += (char16_t)c;
  }
  return r;
}

std::string upper(const ustr &s) {
  std::string r;
  for (char16_t c : s) r += (char)(c < 128 ? toupper(c) : '?');
  return r;
}
bool ieq(const ustr &a, const ustr &b) {
  if (a.size() != b.size()) return false;
  for (size_t i = 0; i < a.size(); i++)
    if ((a[i] < 128 ? toupper(a[i]) : a[i]) != (b[i] < 128 ? toupper(b[i]) : b[i])) return false;
  return true;
}
bool read_file(const std::string &path, std::string &data) {
  std::ifstream f(path, std::ios::binary);
  if (!f) return false;
  std::stringstream ss;
  ss << f.rdbuf();
  data = ss.str();
  return true;
}

// ---------------------------------------------------------------- process state
bool g_indentXml = false;
static int g_productExt = 0;
static FILE *g_trace = nullptr, *g_check = nullptr;
static std::chrono::steady_clock::time_point g_start = std::chrono::steady_clock::now();
typedef void (*SysCb)(const char *msg, const char *caption, int type);
static SysCb g_callback = nullptr;

static void quiet(void *, const char *, ...) {}
static void quiet_structured(void *, xmlErrorPtr) {}

int refuse(int msg, int h, int ret, const char *why) {
  if (g_check) { fprintf(g_check, "refused: message %d, handle %d: %s\n", msg, h, why); fflush(g_check); }
  return ret;
}

static FILE *reopen(FILE *f, intptr_t path, bool on) {
  if (f) fclose(f);
  return on ? fopen(u8(in16(path)).c_str(), "a") : nullptr;
}

static const struct { int id; const char *name; } languages[] = {
    {10, "Oracle"}, {11, "Rman"}, {12, "Oranames"}, {20, "TSql"}, {21, "Azure"}, {30, "MySQL"},
    {35, "DataHub"}, {40, "Udb"}, {41, "zOS"}, {50, "Sybase"}, {51, "Watcom"}, {60, "PgSQL"},
    {70, "Netezza"}, {80, "Teradata"}, {10, "Ora"}, {40, "UdbLuw"}, {41, "UdbZOS"}, {50, "SybaseTSql"},
    {50, "SybaseAse"}, {70, "Ntz"}};

const char *language_name(int id) {
  for (auto &l : languages) if (l.id == id) return l.name;
  return nullptr;
}

static std::string probe() {
  std::map<std::string, int> n;
  for (Obj *o : table) if (o) n[typeid(*o).name()]++;
  std::string r = "QP5 stand-in: live objects";
  for (auto &k : n) {
    std::string name = k.first;
    while (!name.empty() && isdigit(name[0])) name.erase(0, 1);  // mangled length prefix
    r += " " + name + "=" + std::to_string(k.second);
  }
  return r;
}

typedef ustr Settings::*StrSetting;
typedef bool Settings::*BoolSetting;
static const struct { int get, set; StrSetting m; } strSettings[] = {
    {5107, 5104, &Settings::term}, {5109, 5106, &Settings::delim}, {5111, 5110, &Settings::prefix},
    {5148, 5158, &Settings::suffix}, {5149, 5159, &Settings::escape}, {5169, 5168, &Settings::batchRe}};
static const struct { int get, set; BoolSetting m; } boolSettings[] = {
    {5137, 5134, &Settings::commented}, {5185, 5184, &Settings::keepWs}, {5157, 5154, &Settings::ansiQuotes},
    {5108, 5105, &Settings::decComma}, {5136, 5133, &Settings::batchIsBatch}, {5103, 5102, &Settings::batchIsTop}};

// handles are never reused, so a stale one held by a wrapper object is refused, not misread
static void cleanup() {
  for (size_t h = 1; h < table.size(); h++) drop((int)h);
  format_cleanup();
}

static bool process_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5001:
      xmlInitParser();
      xmlSetGenericErrorFunc(nullptr, quiet);
      xmlSetStructuredErrorFunc(nullptr, quiet_structured);
      g_start = std::chrono::steady_clock::now();
      r = 1; return true;
    case 5099: cleanup(); r = 1; return true;
    case 5002:
      r = (int)std::chrono::duration_cast<std::chrono::milliseconds>(std::chrono::steady_clock::now() - g_start).count();
      return true;
    case 5003: r = out8("5.0.0 (QP5 stand-in)"); return true;
    case 5004: r = out8("5.0.0 (QP5 stand-in; libxml2 " LIBXML_DOTTED_VERSION "; built " __DATE__ ")"); return true;
    case 5082: r = out8("5.0.0 (QP5 options GUI stand-in, no window)"); return true;
    case 5020: r = out8(probe()); return true;
    case 5021: g_check = reopen(g_check, p1, p2 != 0); r = 1; return true;
    case 5008: g_trace = reopen(g_trace, p1, p2 != 0); r = 1; return true;
    case 5009:
      if (g_trace) { fprintf(g_trace, "mark: %s\n", u8(in16(p1)).c_str()); fflush(g_trace); }
      r = 1; return true;
    case 5030: g_productExt = (int)p1; r = 1; return true;
    case 5056: g_indentXml = p1 != 0; r = 1; return true;
    case 5122: r = 33; return true;
    case 5046: g_callback = (SysCb)p1; r = 1; return true;
    case 5045:
      if (g_callback) g_callback("QP5 test system message", "QP5", (int)p1);
      r = 1; return true;
    case 5023: {
      ustr name = in16(p1);
      r = 0;
      for (auto &l : languages) if (ieq(u16(l.name), name)) { r = l.id; break; }
      return true;
    }
    case 5024: r = language_name((int)p1) ? out8(language_name((int)p1)) : -1; return true;
    case 5454: case 5455: case 5456: {
      MsgList *m = msgs(h);
      if (!m || p1 < 0 || p1 >= (intptr_t)m->m.size()) { r = refuse(msg, h, msg == 5454 ? -1 : 0, "not a message"); return true; }
      const Msg &x = m->m[p1];
      r = msg == 5454 ? out(x.text) : msg == 5455 ? x.severity : x.type;
      return true;
    }
    case 5005: {
      if (!language_name((int)p1)) { r = refuse(msg, h, 0, "unknown language"); return true; }
      Shell *s = new Shell;
      s->s.lang = (int)p1;
      r = put(s);
      return true;
    }
  }
  Shell *s = get<Shell>(h);
  for (auto &k : strSettings) {
    if (msg == k.get) { r = s ? out(s->s.*k.m) : refuse(msg, h, -1, "not a shell"); return true; }
    if (msg == k.set) { r = s ? (s->s.*k.m = in16(p1), 1) : refuse(msg, h, 0, "not a shell"); return true; }
  }
  for (auto &k : boolSettings) {
    if (msg == k.get) { r = s ? (s->s.*k.m ? 1 : 0) : refuse(msg, h, 0, "not a shell"); return true; }
    if (msg == k.set) { r = s ? (s->s.*k.m = p1 != 0, 1) : refuse(msg, h, 0, "not a shell"); return true; }
  }
  switch (msg) {
    case 5101: case 5139: case 5138: case 5177: case 5121:
      if (!s) { r = refuse(msg, h, 0, "not a shell"); return true; }
      if (msg == 5101) { drop(h); r = 1; }
      if (msg == 5139) r = s->s.lang;
      if (msg == 5138) { s->s.ext = (int)p1; r = 1; }
      if (msg == 5177) r = 33;
      if (msg == 5121) r = (p1 == 32 || p1 == 33) ? (s->s.piVersion = (int)p1, 1) : 0;
      return true;
  }
  return false;
}

static int dispatch(int msg, int h, intptr_t p1, int p2) {
  int r = 0;
  if (process_msg(msg, h, p1, p2, r) || sql_msg(msg, h, p1, p2, r) || xpath_msg(msg, h, p1, p2, r) ||
      format_msg(msg, h, p1, p2, r))
    return r;
  return refuse(msg, h, 0, "unknown message");
}

extern "C" __attribute__((visibility("default"))) int QP5Proc16(int message, void *handle, intptr_t param1, int param2) {
  static std::recursive_mutex one;  // a wrapper's finalizer frees its list from the finalizer thread
  std::lock_guard<std::recursive_mutex> hold(one);
  int h = (int)(intptr_t)handle;
  int r = dispatch(message, h, param1, param2);
  if (g_trace && message != 5009) {
    fprintf(g_trace, "QP5Proc16(%d, %d, %ld, %d) = %d\n", message, h, (long)param1, param2, r);
    fflush(g_trace);
  }
  return r;
}
