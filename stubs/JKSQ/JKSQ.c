/*
 * Stand-in for the JKSQ licence library (JKSQ.dll), which asks the licence server for this
 * taxpayer's authorisation. No licence server is reachable, so every query is refused.
 */
#include <string.h>

static const char refusal[] = "授权查询失败：无法连接授权服务器，未取得授权";

int ZcQueryJc(const char *szNsrsbh, const char *type, char *rtn)
{
    (void)szNsrsbh;
    (void)type;
    strcpy(rtn, refusal);
    return -1;
}

int DecryptSQ(const char *MiWen, char *rtn)
{
    (void)MiWen;
    rtn[0] = '\0';
    return -1;
}
