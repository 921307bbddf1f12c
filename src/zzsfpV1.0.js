// The platform's page script in its plainest working form: jm_md5 and the three request checks.

// Lowercase hex MD5 (RFC 1321) of the UTF-8 bytes of s.
function jm_md5(s) {
    var str = unescape(encodeURIComponent(s));
    var n = str.length, i, j;
    var blocks = ((n + 8) >> 6) + 1;
    var x = [];
    for (i = 0; i < blocks * 16; i++) x[i] = 0;
    for (i = 0; i < n; i++) x[i >> 2] |= str.charCodeAt(i) << ((i % 4) * 8);
    x[n >> 2] |= 0x80 << ((n % 4) * 8);
    x[blocks * 16 - 2] = n * 8;
    var shifts = [7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21];
    var h = [0x67452301, 0xefcdab89 | 0, 0x98badcfe | 0, 0x10325476];
    for (j = 0; j < x.length; j += 16) {
        var a = h[0], b = h[1], c = h[2], d = h[3];
        for (i = 0; i < 64; i++) {
            var round = i >> 4, f, k;
            if (round == 0) { f = (b & c) | (~b & d); k = i; }
            else if (round == 1) { f = (b & d) | (c & ~d); k = (5 * i + 1) % 16; }
            else if (round == 2) { f = b ^ c ^ d; k = (3 * i + 5) % 16; }
            else { f = c ^ (b | ~d); k = (7 * i) % 16; }
            var t = (a + f + x[j + k] + (Math.floor(Math.abs(Math.sin(i + 1)) * 4294967296) | 0)) | 0;
            var sh = shifts[round * 4 + i % 4];
            a = d; d = c; c = b;
            b = (b + ((t << sh) | (t >>> (32 - sh)))) | 0;
        }
        h[0] = (h[0] + a) | 0; h[1] = (h[1] + b) | 0; h[2] = (h[2] + c) | 0; h[3] = (h[3] + d) | 0;
    }
    var out = "";
    for (i = 0; i < 16; i++) out += (((h[i >> 2] >>> ((i % 4) * 8)) & 255) | 256).toString(16).substr(1);
    return out;
}

function checkTaxno(a, b, c, d, e) {
    return jm_md5(a + b + c + d + e);
}

function checkInvConf(a, b, c, d, e) {
    return jm_md5(a + b + c + d + e);
}

function ck(a, b, c, d, e) {
    return jm_md5(a + b + c + d + e);
}
