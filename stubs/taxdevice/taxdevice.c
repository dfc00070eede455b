/*
 * Stand-in for the tax-control device and its DLLs (NISEC_SKPC.dll, yyskpc.dll, YYZssLd.dll), so
 * that EVNOLIO runs on a machine without the device. It is not the device: one fixed identity, one
 * blank-invoice roll per invoice type, invoices kept in memory for the life of the process, and
 * every request appended to taxdevice.log in the working directory. PostFileToSSLAndSaveFileEx
 * also stands in for the tax server that confirms uploaded invoices.
 *
 * Built by build.sh: gcc -shared -fPIC -o libtaxdevice.so taxdevice.c
 */
#include <iconv.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NSRSBH "911101087890123456"
#define NSRMC "测试科技有限公司"
#define SKPBH "661234567890"
#define SKPKL "88888888"
#define CERT_PASSWORD "12345678"
#define ROLL_SIZE 20
#define MAX_INVOICES 256

typedef struct { const char *fplxdm, *fpdm; int next; char left[16], top[16]; } Roll;
static Roll rolls[] = {
    {"004", "1100201130", 1}, {"005", "1100201250", 1}, {"007", "1100201320", 1},
    {"025", "011002000211", 1}, {"026", "011002000311", 1},
};
#define ROLL_COUNT (int)(sizeof rolls / sizeof rolls[0])

typedef struct {
    char fplxdm[4], fpdm[16], fphm[9], kprq[15], zfrq[15], zfr[64], skm[65], jym[21], qmz[17];
    int voided, uploaded;
    double red; /* the amounts of the red invoices issued against this one, positive */
    char *fields; /* the FPKJ request's input, passwords left out */
} Invoice;
static Invoice invoices[MAX_INVOICES];
static int invoice_count, results_waiting;

/* ---- growable text ---- */
typedef struct { char *s; size_t len, cap; } Buf;

static void put(Buf *b, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    va_start(ap, fmt);
    vsnprintf(b->s + b->len, n + 1, fmt, ap);
    va_end(ap);
    b->len += n;
}

/* ---- request reading: <name>value</name>, <name attr="">value</name> or <name /> ---- */
static const char *element(const char *xml, const char *name, const char **end)
{
    size_t n = strlen(name);
    for (const char *p = strchr(xml, '<'); p; p = strchr(p + 1, '<')) {
        if (strncmp(p + 1, name, n) != 0 || !strchr(" />", p[1 + n]))
            continue;
        const char *gt = strchr(p, '>');
        if (!gt)
            return NULL;
        if (gt[-1] == '/') {
            *end = gt + 1;
            return gt + 1;
        }
        char close[64];
        snprintf(close, sizeof close, "</%s>", name);
        *end = strstr(gt, close);
        return *end ? gt + 1 : NULL;
    }
    return NULL;
}

/* Copies the text of the first element called name; "" when it is missing. Returns 1 if found. */
static int field(const char *xml, const char *name, char *out, size_t size)
{
    const char *end, *start = element(xml, name, &end);
    size_t n = start ? (size_t)(end - start) : 0;
    if (n >= size)
        n = size - 1;
    memcpy(out, start ? start : "", n);
    out[n] = 0;
    return start != NULL;
}

static void now(char *out, const char *fmt)
{
    time_t t = time(NULL);
    strftime(out, 15, fmt, localtime(&t));
}

static unsigned long long hash(const char *s, unsigned long long h)
{
    for (; *s; s++)
        h = (h ^ (unsigned char)*s) * 1099511628211ULL;
    return h;
}

static Roll *roll_of(const char *fplxdm)
{
    for (int i = 0; i < ROLL_COUNT; i++)
        if (strcmp(rolls[i].fplxdm, fplxdm) == 0)
            return &rolls[i];
    return NULL;
}

static Invoice *find(const char *fpdm, const char *fphm)
{
    for (int i = 0; i < invoice_count; i++)
        if (strcmp(invoices[i].fpdm, fpdm) == 0 && strcmp(invoices[i].fphm, fphm) == 0)
            return &invoices[i];
    return NULL;
}

/* The tax server's confirmation of the invoices in list ("fpdm,fphm;fpdm,fphm..."): the list and a seal over it. */
static void confirmation(const char *list, Buf *out)
{
    put(out, "%s,%016llx", list, hash(list, 14695981039346656037ULL));
}

/* Copies s without the elements named in drop. */
static char *without(const char *s, const char **drop)
{
    Buf b = {0};
    put(&b, "%s", s);
    for (; *drop; drop++) {
        const char *end, *start = element(b.s, *drop, &end);
        if (!start)
            continue;
        char *open = (char *)start;
        while (*open != '<')
            open--;
        if (end[0] == '<' && end[1] == '/')
            end = strchr(end, '>') + 1;
        memmove(open, end, strlen(end) + 1);
    }
    return b.s;
}

/* ---- operations: each fills out with the output fields, or returns a failure message ---- */
#define FAIL(code, msg) do { *rc = code; return msg; } while (0)

static const char *operate(const char *id, const char *in, int realtime, Buf *out, const char **rc)
{
    char v[256], fplxdm[8], fpdm[32], fphm[16];
    if (field(in, "skpkl", v, sizeof v) && strcmp(v, SKPKL) != 0)
        FAIL("00000006", "税控盘口令错误");
    if (field(in, "keypwd", v, sizeof v) && strcmp(v, CERT_PASSWORD) != 0)
        FAIL("0000000A", "证书口令错误");
    if ((field(in, "nsrsbh", v, sizeof v) && strcmp(v, NSRSBH) != 0) ||
        (field(in, "skpbh", v, sizeof v) && strcmp(v, SKPBH) != 0))
        FAIL("0000000A", "税控盘信息不符");
    Roll *roll = NULL;
    if (field(in, "fplxdm", fplxdm, sizeof fplxdm) && !(roll = roll_of(fplxdm)))
        FAIL("0000000A", "不支持的发票类型");
    field(in, "fpdm", fpdm, sizeof fpdm);
    field(in, "fphm", fphm, sizeof fphm);

    if (strcmp(id, "SKPXXCX") == 0) {
        put(out, "<skpbh>%s</skpbh><nsrsbh>%s</nsrsbh><nsrmc>%s</nsrmc><kpjh>0</kpjh>"
                 "<swjgdm>11101080000</swjgdm><swjgmc>国家税务总局北京市海淀区税务局</swjgmc>"
                 "<fplxdm>007</fplxdm>", SKPBH, NSRSBH, NSRMC);
    } else if (strcmp(id, "JKSJCX") == 0) {
        put(out, "<fplxdm>%s</fplxdm>", fplxdm);
    } else if (strcmp(id, "GPXXCX") == 0) {
        int left = ROLL_SIZE - roll->next + 1;
        put(out, "<fplxdm>%s</fplxdm><fplgbw></fplgbw><dqfpdm>%s</dqfpdm>", fplxdm, left ? roll->fpdm : "");
        if (left)
            put(out, "<dqfphm>%08d</dqfphm>", roll->next);
        else
            put(out, "<dqfphm></dqfphm>");
        put(out, "<zsyfs>%d</zsyfs><fpdxx count=\"1\"><group xh=\"1\"><fpdm>%s</fpdm><qshm>%08d</qshm>"
                 "<zzhm>%08d</zzhm><fpfs>%d</fpfs><syfs>%d</syfs><lgrq>20260101</lgrq><lgry>管理员</lgry>"
                 "</group></fpdxx>", left, roll->fpdm, 1, ROLL_SIZE, ROLL_SIZE, left);
    } else if (strcmp(id, "FPKJ") == 0) {
        if (roll->next > ROLL_SIZE)
            FAIL("0000000A", "发票已用完");
        if (invoice_count == MAX_INVOICES)
            FAIL("0000000A", "税控盘存储已满");
        Invoice *inv = &invoices[invoice_count++];
        memset(inv, 0, sizeof *inv);
        strcpy(inv->fplxdm, fplxdm);
        strcpy(inv->fpdm, roll->fpdm);
        sprintf(inv->fphm, "%08d", roll->next++);
        now(inv->kprq, "%Y%m%d%H%M%S");
        unsigned long long h = hash(inv->kprq, hash(in, 14695981039346656037ULL));
        for (int i = 0; i < 4; i++, h = hash(inv->fphm, h))
            sprintf(inv->skm + 16 * i, "%016llx", h);
        sprintf(inv->jym, "%020llu", h);
        sprintf(inv->qmz, "%016llx", hash(inv->skm, h));
        const char *secrets[] = {"skpkl", "keypwd", NULL};
        inv->fields = without(in, secrets);
        char yfpdm[32], yfphm[16], hjje[32];
        field(in, "yfpdm", yfpdm, sizeof yfpdm);
        field(in, "yfphm", yfphm, sizeof yfphm);
        field(in, "hjje", hjje, sizeof hjje);
        Invoice *blue = find(yfpdm, yfphm);
        if (field(in, "kplx", v, sizeof v) && strcmp(v, "1") == 0 && blue)
            blue->red -= atof(hjje);
        put(out, "<fplxdm>%s</fplxdm><fpdm>%s</fpdm><fphm>%s</fphm><kprq>%s</kprq><skm>%s</skm><jym>%s</jym>",
            fplxdm, inv->fpdm, inv->fphm, inv->kprq, inv->skm, inv->jym);
    } else if (strcmp(id, "FPCX") == 0) {
        char cxtj[64], key[64];
        field(in, "cxtj", cxtj, sizeof cxtj);
        Invoice *inv = NULL;
        for (int i = 0; i < invoice_count && !inv; i++) {
            snprintf(key, sizeof key, "%s%s%s", invoices[i].fpdm, invoices[i].fphm, invoices[i].fphm);
            if (strcmp(key, cxtj) == 0)
                inv = &invoices[i];
        }
        if (!inv)
            FAIL("0000000A", "发票不存在");
        put(out, "<fpxx count=\"1\"><group xh=\"1\">%s<fpdm>%s</fpdm><fphm>%s</fphm><fpzt>%d</fpzt>"
                 "<scbz>%d</scbz><kprq>%.8s</kprq><kpsj>%s</kpsj><skpbh>%s</skpbh><skm>%s</skm><jym>%s</jym>"
                 "<zfrq>%s</zfrq><zfr>%s</zfr><qmz>%s</qmz><ykfsje>%.2f</ykfsje></group></fpxx>",
            inv->fields, inv->fpdm, inv->fphm, inv->voided, inv->uploaded, inv->kprq, inv->kprq + 8,
            SKPBH, inv->skm, inv->jym, inv->zfrq, inv->zfr, inv->qmz, inv->red);
    } else if (strcmp(id, "FPZF") == 0 || strcmp(id, "FPDY") == 0) {
        Invoice *inv = find(fpdm, fphm);
        if (!inv || strcmp(inv->fplxdm, fplxdm) != 0)
            FAIL("0000000A", "发票不存在");
        if (strcmp(id, "FPZF") == 0) {
            if (inv->voided)
                FAIL("0000000A", "发票已作废");
            inv->voided = 1;
            inv->uploaded = 0;
            now(inv->zfrq, "%Y%m%d%H%M%S");
            field(in, "zfr", inv->zfr, sizeof inv->zfr);
            put(out, "<fpzt>1</fpzt><zfrq>%s</zfrq>", inv->zfrq);
        }
    } else if (strcmp(id, "FPCXWSC") == 0) {
        int normal = 0, voided = 0;
        for (int i = 0; i < invoice_count; i++)
            if (strcmp(invoices[i].fplxdm, fplxdm) == 0 && !invoices[i].uploaded)
                invoices[i].voided ? voided++ : normal++;
        put(out, "<wscfpzs>%d</wscfpzs><wsczffpzs>%d</wsczffpzs>", normal, voided);
    } else if (strcmp(id, "FPSC") == 0 && !realtime) {
        field(in, "fpzs", v, sizeof v);
        int wanted = atoi(v), done = 0;
        for (int i = 0; i < invoice_count && done < wanted; i++)
            if (strcmp(invoices[i].fplxdm, fplxdm) == 0 && !invoices[i].uploaded)
                invoices[i].uploaded = 1, done++;
        results_waiting += done;
        put(out, "<fpzs>%d</fpzs>", done);
    } else if (strcmp(id, "FPSC") == 0) {
        /* real time: the details of up to fpzs invoices, for the tax server */
        field(in, "fpzs", v, sizeof v);
        int wanted = atoi(v), found = 0;
        Buf fpmx = {0};
        put(&fpmx, "%s,%s", NSRSBH, SKPBH);
        for (int i = 0; i < invoice_count && found < wanted; i++)
            if (strcmp(invoices[i].fplxdm, fplxdm) == 0 && !invoices[i].uploaded) {
                put(&fpmx, ";%s,%s,%s,%d", invoices[i].fplxdm, invoices[i].fpdm, invoices[i].fphm, invoices[i].voided);
                found++;
            }
        put(out, "<fpzs>%d</fpzs><fpmx>%s</fpmx>", found, fpmx.s);
        free(fpmx.s);
    } else if (strcmp(id, "FPSCJG") == 0) {
        put(out, "<fpjgzs>%d</fpjgzs>", results_waiting);
        results_waiting = 0;
    } else if (strcmp(id, "FPGX") == 0) {
        static char scqrbw[MAX_INVOICES * 32];
        field(in, "scqrbw", scqrbw, sizeof scqrbw);
        char *comma = strrchr(scqrbw, ',');
        Buf expected = {0};
        if (comma) {
            *comma = 0;
            confirmation(scqrbw, &expected);
        }
        /* expected is the list, a comma and the seal: compare the seals */
        int valid = comma && strcmp(expected.s + (comma - scqrbw) + 1, comma + 1) == 0, count = 0;
        free(expected.s);
        Invoice *named[MAX_INVOICES];
        for (char *item = valid ? strtok(scqrbw, ";") : NULL; item && valid; item = strtok(NULL, ";"))
            valid = count < MAX_INVOICES && sscanf(item, "%31[^,],%15s", fpdm, fphm) == 2 &&
                    (named[count++] = find(fpdm, fphm)) != NULL;
        if (!valid)
            FAIL("0000000A", "上传确认报文无效");
        while (count)
            named[--count]->uploaded = 1;
    } else if (strcmp(id, "YBJSZ") == 0) {
        field(in, "left", roll->left, sizeof roll->left);
        field(in, "top", roll->top, sizeof roll->top);
    } else if (strcmp(id, "ZCMDR") == 0) {
        FAIL("0000000A", "注册码无效");
    } else {
        FAIL("0000000A", "不支持的接口");
    }
    *rc = "0";
    return "成功";
}

static char *reply(const char *xml, int realtime)
{
    FILE *log = fopen("taxdevice.log", "a");
    char stamp[16];
    now(stamp, "%Y%m%d%H%M%S");
    if (log) {
        fprintf(log, "%s %s\n", stamp, xml);
        fclose(log);
    }
    char id[32] = "";
    const char *p = strstr(xml, "id=\"");
    if (p)
        sscanf(p + 4, "%31[^\"]", id);
    const char *end, *in = element(xml, "input", &end);
    char *input = strndup(in ? in : "", in ? (size_t)(end - in) : 0);
    Buf out = {0}, whole = {0};
    put(&out, "%s", "");
    const char *rc, *msg = operate(id, input, realtime, &out, &rc);
    put(&whole, "<business id=\"%s\"><body yylxdm=\"1\"><output><returncode>%s</returncode>"
                "<returnmsg>%s</returnmsg>%s</output></body></business>", id, rc, msg, strcmp(rc, "0") ? "" : out.s);
    free(input);
    free(out.s);
    return whole.s;
}

/* Converts UTF-8 text to another encoding; returns the bytes written. */
static size_t convert(const char *to, const char *text, char *dest, size_t size)
{
    iconv_t cd = iconv_open(to, "UTF-8");
    char *src = (char *)text, *dst = dest;
    size_t in_left = strlen(text), out_left = size;
    iconv(cd, &src, &in_left, &dst, &out_left);
    iconv_close(cd);
    return size - out_left;
}

static void message(char *errmsg, const char *text)
{
    memset(errmsg, 0, 256);
    convert("GBK", text, errmsg, 255);
}

/* ---- NISEC_SKPC.dll: GBK reply in the caller's 4 MiB buffer ---- */
int OperateDisk(const char *xml, char *retXml)
{
    char *r = reply(xml, 0);
    size_t n = convert("GBK", r, retXml, 4194304 - 1);
    retXml[n] = 0;
    free(r);
    return 0;
}

/* ---- yyskpc.dll: UTF-16 reply, valid until the next call ---- */
static char *wide;

int SetVerifyFlagX(int flag)
{
    return 0;
}

void *OperateDiskF(const char *xml)
{
    char *r = reply(xml, 1);
    size_t size = strlen(r) * 4 + 2;
    wide = realloc(wide, size);
    size_t n = convert("UTF-16LE", r, wide, size - 2);
    wide[n] = wide[n + 1] = 0;
    free(r);
    return wide;
}

/* ---- YYZssLd.dll: the SSL channel to the tax server; 1 is success ---- */
int SetParam(const char *modulePath, const char *rootCertPath, const char *certPassword, int *errCode, char *errmsg)
{
    *errCode = 0;
    if (certPassword && strcmp(certPassword, CERT_PASSWORD) == 0)
        return 1;
    *errCode = 1;
    message(errmsg, "证书口令错误");
    return 0;
}

int SetTimeOuts(int connectSeconds, int replySeconds)
{
    return 0;
}

int IsServerCanConnectEx(const char *ip, int port, const char *path, int *errCode, char *errmsg)
{
    *errCode = 0;
    if (ip && *ip && port > 0)
        return 1;
    *errCode = 1;
    message(errmsg, "无法连接税局服务器");
    return 0;
}

/* Reads the upload request (header "nsrsbh,skpbh", then ";fplxdm,fpdm,fphm,voided" per invoice) and
 * writes the tax server's reply: one group with the type and one confirmation of every invoice named. */
int PostFileToSSLAndSaveFileEx(const char *ip, int port, const char *path, const char *insslPath,
                               const char *outsslPath, int *errCode, char *errmsg, int i1, int i2)
{
    *errCode = 0;
    FILE *f = fopen(insslPath, "r");
    char request[65536] = "";
    if (f) {
        request[fread(request, 1, sizeof request - 1, f)] = 0;
        fclose(f);
    }
    char nsrsbh[32], skpbh[32];
    if (!f || sscanf(request, "%31[^,],%31[^;]", nsrsbh, skpbh) != 2) {
        *errCode = 2;
        message(errmsg, "上传报文无效");
        return 0;
    }
    Buf out = {0};
    put(&out, "<?xml version=\"1.0\" encoding=\"utf-8\"?><business><body skph=\"%s\" nsrsbh=\"%s\">", skpbh, nsrsbh);
    Invoice inv = {0};
    Buf list = {0}, mxjgmw = {0};
    put(&list, "%s", "");
    for (char *p = strchr(request, ';'); p; p = strchr(p + 1, ';'))
        if (sscanf(p + 1, "%3[^,],%15[^,],%8[^,]", inv.fplxdm, inv.fpdm, inv.fphm) == 3)
            put(&list, "%s%s,%s", *list.s ? ";" : "", inv.fpdm, inv.fphm);
    confirmation(list.s, &mxjgmw);
    put(&out, "<group xh=\"1\"><data name=\"fplx_dm\" value=\"%s\"/><data name=\"mxjgmw\" value=\"%s\"/></group>"
              "</body></business>", inv.fplxdm, mxjgmw.s);
    free(list.s);
    free(mxjgmw.s);
    f = fopen(outsslPath, "w");
    if (f) {
        fputs(out.s, f);
        fclose(f);
    }
    free(out.s);
    if (!f) {
        *errCode = 3;
        message(errmsg, "无法写入返回报文");
        return 0;
    }
    return 1;
}
