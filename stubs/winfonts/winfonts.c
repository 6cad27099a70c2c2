/* Stand-in for the Windows font table calls Fonts.Install makes: gdi32's AddFontResource and
 * user32's SendMessageTimeout (its WM_FONTCHANGE broadcast).  Off Windows the program's fonts come
 * from fontconfig, so a font file is registered with fontconfig's current config for the running
 * program.  ZaldaLin.exe.config maps the two calls here with dllmap. */
#include <stdint.h>
#include <stdlib.h>
#include <fontconfig/fontconfig.h>

/* The path arrives as UTF-16 (CharSet.Unicode); fontconfig takes UTF-8. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

static int app_fonts(FcConfig *config)
{
    FcFontSet *set = FcConfigGetFonts(config, FcSetApplication);
    return set ? set->nfont : 0;
}

/* Like Windows: the number of fonts the file added, 0 when it added none. */
int AddFontResourceW(const uint16_t *file)
{
    FcConfig *config = FcConfigGetCurrent();
    char *path = file ? utf8(file) : NULL;
    if (!config || !path) { free(path); return 0; }
    int before = app_fonts(config);
    int added = FcConfigAppFontAddFile(config, (const FcChar8 *)path) ? app_fonts(config) - before : 0;
    free(path);
    return added;
}

/* Mono probes the W name first for CharSet.Unicode, then the bare one. */
int AddFontResource(const uint16_t *file) { return AddFontResourceW(file); }

/* The font is in the running program's config already, so there is no one else to tell: the
 * broadcast counts as sent (nonzero) and its result is 0. */
intptr_t SendMessageTimeoutW(intptr_t window, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 1;
}

/* The default CharSet makes Mono probe the bare name first, then the A name. */
intptr_t SendMessageTimeout(intptr_t window, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result)
{ return SendMessageTimeoutW(window, msg, w, l, flags, timeout, result); }
intptr_t SendMessageTimeoutA(intptr_t window, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result)
{ return SendMessageTimeoutW(window, msg, w, l, flags, timeout, result); }
