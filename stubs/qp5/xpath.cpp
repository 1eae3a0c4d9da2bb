// Plain stand-in for Quest's QP5 engine, written from the ManagedQP5 wrapper's calls.
// This part: XPath objects, iterators and parse-info items, evaluated with libxml2 on a
// chunk's parse info.
#include "qp5.h"
#include <libxml/xpath.h>
#include <cmath>

enum { T_INT = 1, T_FLOAT = 2, T_BOOL = 3, T_TEXT = 4, T_ATTRIBUTE = 11, T_ELEMENT = 12, T_ROOT = 13 };
typedef std::vector<std::pair<std::string, int>> Exprs;  // expression, tag

struct XObj : Obj {
  Exprs exprs;
  int msgs = new_msglist();
  ~XObj() { drop(msgs); }
};
struct Result { xmlNodePtr node; int type; std::string value; int tag; };
struct XIter : Obj {
  std::shared_ptr<PiDoc> doc;
  xmlNodePtr ctx = nullptr;
  Exprs exprs;
  int max = 0, msgs = new_msglist();
  bool evaluated = false;
  std::vector<Result> res;
  size_t pos = 0;
  ~XIter() { drop(msgs); }
};
struct Item : Obj { std::shared_ptr<PiDoc> doc; Result r; };

static bool valid(const std::string &e) {
  xmlXPathCompExprPtr c = xmlXPathCompile(BAD_CAST e.c_str());
  if (c) xmlXPathFreeCompExpr(c);
  return c != nullptr;
}

static void syntax_error(int list, const std::string &e) {
  msgs(list)->add("Syntax error: invalid XPath expression '" + e + "'", SEV_ERROR, MT_SYNTAX);
}

static std::string xstr(xmlChar *s) {
  std::string r = s ? (const char *)s : "";
  xmlFree(s);
  return r;
}

static xmlXPathObjectPtr eval(PiDoc *d, xmlNodePtr ctx, const std::string &e) {
  xmlXPathContextPtr cx = xmlXPathNewContext(d->doc);
  cx->node = ctx;
  xmlXPathObjectPtr o = xmlXPathEvalExpression(BAD_CAST e.c_str(), cx);
  xmlXPathFreeContext(cx);
  return o;
}

static void evaluate(XIter *it) {
  if (it->evaluated) return;
  it->evaluated = true;
  if (!it->doc || !it->ctx) return;
  for (auto &e : it->exprs) {
    xmlXPathObjectPtr o = eval(it->doc.get(), it->ctx, e.first);
    if (!o) continue;
    std::vector<Result> v;
    if (o->type == XPATH_NODESET && o->nodesetval)
      for (int i = 0; i < o->nodesetval->nodeNr; i++) {
        xmlNodePtr n = o->nodesetval->nodeTab[i];
        int type = n->type == XML_ELEMENT_NODE ? T_ELEMENT : n->type == XML_ATTRIBUTE_NODE ? T_ATTRIBUTE
                 : n->type == XML_TEXT_NODE ? T_TEXT : n->type == XML_DOCUMENT_NODE ? T_ROOT : 0;
        v.push_back({n, type, xstr(xmlXPathCastNodeToString(n)), e.second});
      }
    else if (o->type == XPATH_NUMBER) {
      bool integral = std::isfinite(o->floatval) && o->floatval == std::floor(o->floatval);
      v.push_back({nullptr, integral ? T_INT : T_FLOAT, xstr(xmlXPathCastNumberToString(o->floatval)), e.second});
    } else if (o->type == XPATH_BOOLEAN)
      v.push_back({nullptr, T_BOOL, o->boolval ? "true" : "false", e.second});
    else if (o->type == XPATH_STRING)
      v.push_back({nullptr, T_TEXT, (const char *)o->stringval, e.second});
    xmlXPathFreeObject(o);
    if (it->max > 0 && (int)v.size() > it->max) v.resize(it->max);
    it->res.insert(it->res.end(), v.begin(), v.end());
  }
}

static int new_iter(std::shared_ptr<PiDoc> doc, xmlNodePtr ctx, int xobj, intptr_t expr) {
  XIter *it = new XIter;
  it->doc = doc, it->ctx = ctx;
  if (XObj *x = get<XObj>(xobj)) it->exprs = x->exprs;
  else if (!xobj) {
    std::string e = u8(in16(expr));
    if (valid(e)) it->exprs.push_back({e, 0});
    else syntax_error(it->msgs, e);
  }
  return put(it);
}

static int new_item(std::shared_ptr<PiDoc> doc, const Result &r) {
  Item *i = new Item;
  i->doc = doc, i->r = r;
  return put(i);
}

static bool own_locs(xmlNodePtr n, int v[4]) {
  static const char *names[] = {"line", "col", "offset", "size"};
  if (n->type != XML_ELEMENT_NODE || !xmlHasProp(n, BAD_CAST "offset")) return false;
  for (int i = 0; i < 4; i++) v[i] = atoi(xstr(xmlGetProp(n, BAD_CAST names[i])).c_str());
  return true;
}

static void first_last(xmlNodePtr n, int f[4], int l[4], bool &any) {
  for (; n; n = n->next) {
    int v[4];
    if (own_locs(n, v)) {
      if (!any) std::copy(v, v + 4, f);
      std::copy(v, v + 4, l);
      any = true;
    }
    if (n->type == XML_ELEMENT_NODE) first_last(n->children, f, l, any);
  }
}

// the node's own location attributes, else its element's, else from its first and last token
static bool locs(xmlNodePtr n, int v[4]) {
  if (!n) return false;
  if (n->type == XML_ATTRIBUTE_NODE || n->type == XML_TEXT_NODE) n = n->parent;
  if (n->type == XML_DOCUMENT_NODE) n = xmlDocGetRootElement((xmlDocPtr)n);
  if (own_locs(n, v)) return true;
  int f[4], l[4];
  bool any = false;
  first_last(n->children, f, l, any);
  if (any) v[0] = f[0], v[1] = f[1], v[2] = f[2], v[3] = l[2] + l[3] - f[2];
  return any;
}

static bool item_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5520: case 5521: case 5522: case 5280: case 5281: case 5282: case 5283: case 5523: case 5284:
    case 5240: case 5285: case 5223: case 5256: case 5195: case 5089: case 5205: break;
    default: return false;
  }
  Item *i = get<Item>(h);
  if (!i) {
    bool str = msg == 5521 || msg == 5523 || msg == 5284 || msg == 5240 || msg == 5285 || msg == 5256;
    r = refuse(msg, h, str ? -1 : 0, "not a parse-info item");
    return true;
  }
  xmlNodePtr n = i->r.node;
  int v[4] = {0, 0, 0, 0};
  bool located = locs(n, v);
  switch (msg) {
    case 5520: r = i->r.type; break;
    case 5521: r = out8(n && n->name ? (const char *)n->name : ""); break;
    case 5522: r = i->r.tag; break;
    case 5280: case 5281: case 5282: case 5283: r = v[msg - 5280]; break;
    case 5523: r = out8(i->r.value); break;
    case 5284: r = out(located ? i->doc->src->text.substr(v[2], v[3]) : ustr()); break;
    case 5240: r = out8(n ? xstr(xmlGetNodePath(n)) : ""); break;
    case 5285: r = out8(n ? dump_node(n) : ""); break;
    case 5223: case 5256: {
      xmlAttrPtr a = n && n->type == XML_ELEMENT_NODE ? xmlHasProp(n, BAD_CAST u8(in16(p1)).c_str()) : nullptr;
      if (msg == 5256) r = out8(a ? xstr(xmlNodeGetContent((xmlNodePtr)a)) : "");
      else r = a ? new_item(i->doc, {(xmlNodePtr)a, T_ATTRIBUTE, xstr(xmlNodeGetContent((xmlNodePtr)a)), 0}) : 0;
      break;
    }
    case 5195: drop(h); r = 1; break;
    case 5089: case 5205:
      r = n ? new_iter(i->doc, n, msg == 5089 ? (int)p1 : 0, p1) : refuse(msg, h, 0, "a scalar item has no node");
      break;
  }
  return true;
}

static bool iter_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  switch (msg) {
    case 5150: case 5197: case 5198: case 5907: case 5207: case 5199: case 5194: break;
    default: return false;
  }
  XIter *it = get<XIter>(h);
  if (!it) { r = refuse(msg, h, 0, "not an XPath iterator"); return true; }
  switch (msg) {
    case 5150: it->max = (int)p1; r = 1; break;
    case 5197: case 5198:
      evaluate(it);
      if (msg == 5197) it->pos = 0;
      r = it->pos < it->res.size() ? new_item(it->doc, it->res[it->pos++]) : 0;
      break;
    case 5907: r = (int)msgs(it->msgs)->m.size(); break;
    case 5207: r = it->msgs; break;
    case 5199: r = msgs(it->msgs)->errors(); break;
    case 5194: drop(h); r = 1; break;
  }
  return true;
}

bool xpath_msg(int msg, int h, intptr_t p1, int p2, int &r) {
  if (item_msg(msg, h, p1, p2, r) || iter_msg(msg, h, p1, p2, r)) return true;
  switch (msg) {
    case 5900: r = put(new XObj); return true;
    case 5903: case 5905: case 5902: case 5906: case 5193: {
      XObj *x = get<XObj>(h);
      if (!x) { r = refuse(msg, h, msg == 5903 ? -1 : 0, "not an XPath object"); return true; }
      std::string e = u8(in16(p1));
      if (msg == 5903) {
        if (valid(e)) x->exprs.push_back({e, p2}), r = out8(e);
        else syntax_error(x->msgs, e), r = -1;
      }
      if (msg == 5905) r = (int)msgs(x->msgs)->m.size();
      if (msg == 5902) r = x->msgs;
      if (msg == 5906) r = msgs(x->msgs)->errors();
      if (msg == 5193) drop(h), r = 1;
      return true;
    }
    case 5086: case 5196: case 5131: {
      Chunk *c = get<Chunk>(h);
      if (!c) { r = refuse(msg, h, msg == 5131 ? -1 : 0, "not a chunk"); return true; }
      auto d = xpath_doc(c);
      if (msg != 5131) { r = new_iter(d, chunk_node(d.get()), msg == 5086 ? (int)p1 : 0, p1); return true; }
      xmlXPathObjectPtr o = eval(d.get(), chunk_node(d.get()), u8(in16(p1)));  // null for a bad expression
      r = o ? out8(xstr(xmlXPathCastToString(o))) : -1;
      if (o) xmlXPathFreeObject(o);
      return true;
    }
    case 5087: case 5226: {
      Piece *p = get<Piece>(h);
      Chunk *c = p ? get<Chunk>(p->chunk) : nullptr;
      if (!c) { r = refuse(msg, h, 0, "not a piece"); return true; }
      auto d = xpath_doc(c);
      r = new_iter(d, d->tokNode[p->tok], msg == 5087 ? (int)p1 : 0, p1);
      return true;
    }
  }
  return false;
}
