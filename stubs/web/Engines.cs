// Stands in for the picture and video searches of Bing (images/async, videos/asyncv2), Google
// (search?tbm=isch with the async JSON form, search?tbm=vid), Yahoo (images.search.yahoo.com,
// video.search.yahoo.com) and DuckDuckGo (the search page's vqd token, then i.js). Each answers in
// its site's own form, as far as a reader of that form goes, paging with the site's own
// parameters and honouring its safe search and size filters. The size filters: each site's
// "large" keeps pictures of at least 500x500, its biggest setting (Bing and Yahoo "wallpaper",
// DuckDuckGo "Wallpaper", Google "larger than N MP") those of at least 2 MP (N MP for Google).
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebStub;

internal static class Engines
{
    static bool Large(Item i) => i.Width >= 500 && i.Height >= 500;
    static bool Huge(Item i) => i.Pixels >= 2_000_000;

    static List<Item> Page(List<Item> all, int from, int count) => all.Skip(Math.Max(0, from)).Take(count).ToList();
    static int Int(string? s, int or) => int.TryParse(s, out var n) ? n : or;
    static string H(string s) => WebUtility.HtmlEncode(s);
    static string Host(string url) => new Uri(url).Host;

    // Bing: first counts from 1, count per page; adlt=off is the only way to turn safe search off;
    // qft=+filterui:imagesize-large / -wallpaper. Each result is an anchor whose m attribute holds its JSON.
    internal static string BingImages(NameValueCollection q)
    {
        string qft = q["qft"] ?? "";
        var hits = Media.Search(q["q"] ?? "", q["adlt"] != "off", "picture")
            .Where(i => !qft.Contains("imagesize-large") || Large(i)).Where(i => !qft.Contains("imagesize-wallpaper") || Huge(i)).ToList();
        var sb = new StringBuilder("<ul class=\"dgControl_list\">");
        foreach (var i in Page(hits, Int(q["first"], 1) - 1, Int(q["count"], 35)))
        {
            var m = new JsonObject { ["cid"] = i.Key, ["purl"] = i.Page, ["murl"] = i.Full, ["turl"] = i.Thumb, ["md5"] = i.Key,
                ["t"] = i.Title, ["mid"] = i.Key.ToUpperInvariant(), ["desc"] = "" };
            sb.Append($"<li data-idx=\"{i.Key}\"><div class=\"iuscp\"><div class=\"imgpt\"><a class=\"iusc\" style=\"height:180px;width:270px\" m=\"{H(m.ToJsonString())}\" href=\"/images/search?view=detailV2&amp;q={H(Uri.EscapeDataString(q["q"] ?? ""))}\">")
              .Append($"<div class=\"img_cont hoff\"><img class=\"mimg\" src=\"{H(i.Thumb)}\" alt=\"{H(i.Title)}\"></div></a>")
              .Append($"<div class=\"img_info hon\"><span class=\"nowrap\">{i.Width} x {i.Height} · {Path.GetExtension(i.Name).TrimStart('.')}</span>")
              .Append($"<div class=\"lnkw\"><a target=\"_blank\" href=\"{H(i.Page)}\">{H(Host(i.Page))}</a></div></div></div>")
              .Append($"<div class=\"infnmpt\"><div class=\"infsd\"><a class=\"inflnk\" title=\"{H(i.Title)}\">{H(i.Title)}</a></div></div></div></li>");
        }
        return sb.Append("</ul>").ToString();
    }

    // Bing videos: each result's vrhdata div holds its JSON (murl the watch page, du, vt).
    internal static string BingVideos(NameValueCollection q)
    {
        var sb = new StringBuilder("<div class=\"dg_b\">");
        foreach (var i in Page(Media.Search(q["q"] ?? "", q["adlt"] != "off", "video"), Int(q["first"], 1) - 1, Int(q["count"], 35)))
        {
            var m = new JsonObject { ["vid"] = i.Key, ["murl"] = i.Watch, ["pgurl"] = i.Watch, ["du"] = i.Dur, ["vt"] = i.Title, ["p"] = "YouTube" };
            sb.Append($"<div class=\"dg_u\"><div id=\"mc_vtvc_video_{i.Key}\" class=\"mc_vtvc b_canvas\"><div class=\"vrhdata\" vrhm=\"{H(m.ToJsonString())}\"></div>")
              .Append($"<div class=\"mc_vtvc_th b_canvas\"><img class=\"rms_img\" src=\"{H(i.Thumb)}\" alt=\"\"><div class=\"mc_bc_w\"><div class=\"mc_bc items\">{i.Dur}</div></div></div>")
              .Append($"<div class=\"mc_vtvc_meta\"><div class=\"mc_vtvc_title b_promtxt\" title=\"{H(i.Title)}\">{H(i.Title)}</div><div class=\"mc_vtvc_meta_block\"><span>YouTube</span></div></div></div></div>");
        }
        return sb.Append("</div>").ToString();
    }

    // Google's async image answer: an anti-JSON-hijacking line, then {"ischj":{"metadata":[...]}},
    // 100 a page (ijn in the async parameter); safe=active; tbs=isz:l or isz:lt,islt:NNmp.
    internal static string GoogleImages(NameValueCollection q)
    {
        var async = (q["async"] ?? "").Split(',').Select(p => p.Split(':')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var tbs = (q["tbs"] ?? "").Split(',');
        long min = tbs.FirstOrDefault(t => t.StartsWith("islt:") && t.EndsWith("mp")) is { } mp ? long.Parse(mp[5..^2]) * 1_000_000 : 0;
        var hits = Media.Search(q["q"] ?? "", q["safe"] != "off" && q["safe"] != "images", "picture")
            .Where(i => !tbs.Contains("isz:l") || Large(i)).Where(i => i.Pixels >= min).ToList();
        var list = new JsonArray();
        foreach (var i in Page(hits, Int(async.GetValueOrDefault("ijn"), 0) * 100, 100))
            list.Add(new JsonObject
            {
                ["image_docid"] = i.Key,
                ["result"] = new JsonObject { ["referrer_url"] = i.Page, ["page_title"] = i.Title, ["site_title"] = Host(i.Page) },
                ["original_image"] = new JsonObject { ["url"] = i.Full, ["width"] = i.Width, ["height"] = i.Height },
                ["thumbnail"] = new JsonObject { ["url"] = i.Thumb },
                ["text_in_grid"] = new JsonObject { ["snippet"] = i.Title },
            });
        return ")]}'\n" + new JsonObject { ["ischj"] = new JsonObject { ["metadata"] = list } }.ToJsonString();
    }

    // Google videos: 10 a page from start; each result a MjjYud block with the UWckNb link, its
    // LC20lb heading, the thumbnail and the k1U36b duration.
    internal static string GoogleVideos(NameValueCollection q)
    {
        var sb = new StringBuilder("<div id=\"rso\">");
        foreach (var i in Page(Media.Search(q["q"] ?? "", q["safe"] != "off" && q["safe"] != "images", "video"), Int(q["start"], 0), 10))
            sb.Append($"<div class=\"MjjYud\"><div class=\"g\"><div jscontroller=\"rTuANe\" data-vid=\"{i.YouTubeId}\">")
              .Append($"<a jsname=\"UWckNb\" href=\"{H(i.Watch)}\"><h3 class=\"LC20lb MBeuO DKV0Md\">{H(i.Title)}</h3></a>")
              .Append($"<div class=\"uhHOwf\"><img id=\"dimg_{i.Key}\" src=\"{H(i.Thumb)}\" alt=\"\"><span class=\"k1U36b\">{i.Dur}</span></div>")
              .Append("<div class=\"gqF9jc\"><span>YouTube</span></div></div></div></div>");
        return sb.Append("</div>").ToString();
    }

    // Yahoo images: b counts from 1, 60 a page; vm=p turns safe search off; imgsz=large or wallpaper.
    // Each result links to /images/view with the file (imgurl), page (rurl), thumbnail (turl), size and title (tt).
    internal static string YahooImages(NameValueCollection q)
    {
        string sz = q["imgsz"] ?? "";
        var hits = Media.Search(q["p"] ?? "", q["vm"] != "p", "picture")
            .Where(i => sz != "large" || Large(i)).Where(i => sz != "wallpaper" || Huge(i)).ToList();
        int b = Int(q["b"], 1);
        var sb = new StringBuilder("<ul id=\"sres\">");
        foreach (var (i, n) in Page(hits, b - 1, 60).Select((i, n) => (i, n)))
        {
            string view = "/images/view;_ylt=" + i.Key + "?back=" + Uri.EscapeDataString("https://images.search.yahoo.com/search/images?p=" + (q["p"] ?? ""))
                + "&w=" + i.Width + "&h=" + i.Height + "&imgurl=" + Uri.EscapeDataString(i.Full) + "&rurl=" + Uri.EscapeDataString(i.Page)
                + "&size=" + (i.Bytes + 1023) / 1024 + "KB&name=" + Uri.EscapeDataString(i.Title) + "&p=" + Uri.EscapeDataString(q["p"] ?? "")
                + "&oid=" + i.Key + "&tt=" + Uri.EscapeDataString(i.Title) + "&b=" + (b + n) + "&tab=organic&turl=" + Uri.EscapeDataString(i.Thumb);
            sb.Append($"<li class=\"ld \" data-bns=\"API\" data-bk=\"{b + n}\"><a aria-label=\"{H(i.Title)}\" href='{H(view)}' class=\"redesign-img round-img\">")
              .Append($"<img src='{H(i.Thumb)}' alt='{H(i.Title)}'></a></li>");
        }
        return sb.Append("</ul>").ToString();
    }

    // Yahoo videos: the same paging and safe search; each tile carries its page in data-rurl.
    internal static string YahooVideos(NameValueCollection q)
    {
        int b = Int(q["b"], 1);
        var sb = new StringBuilder("<ol class=\"reg\">");
        foreach (var i in Page(Media.Search(q["p"] ?? "", q["vm"] != "p", "video"), b - 1, 60))
            sb.Append($"<li class=\"vr vres\"><div class=\"results\"><a data-rurl=\"{H(i.Watch)}\" href=\"{H("https://video.search.yahoo.com/video/play?p=" + Uri.EscapeDataString(q["p"] ?? "") + "&vid=" + i.Key + "&rurl=" + Uri.EscapeDataString(i.Watch))}\" class=\"ng\">")
              .Append($"<div class=\"fill\"><img src='{H(i.Thumb)}' alt=''><span class=\"v-time\">{i.Dur}</span></div>")
              .Append($"<div class=\"v-meta\"><h3 class=\"title\">{H(i.Title)}</h3><cite class=\"url\">www.youtube.com</cite></div></a></div></li>");
        return sb.Append("</ol>").ToString();
    }

    // DuckDuckGo hands out a vqd token with its search page; i.js answers only the query that token is for.
    static string Vqd(string q) => "4-" + new System.Numerics.BigInteger(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(q)).AsSpan(0, 12), true);

    internal static string DuckPage(NameValueCollection q)
    {
        string s = q["q"] ?? "";
        return $"<!DOCTYPE html><html><head><title>{H(s)} at DuckDuckGo</title></head><body><script>DDG.deep.initialize('/d.js?q={H(Uri.EscapeDataString(s))}&amp;l=us-en&amp;vqd={Vqd(s)}');vqd=\"{Vqd(s)}\";</script></body></html>";
    }

    // i.js: 100 a page from s; p=-2 turns safe search off; f's second field is size:Large or size:Wallpaper.
    internal static string? DuckImages(NameValueCollection q)
    {
        string s = q["q"] ?? "";
        if (q["vqd"] != Vqd(s)) return null;
        string size = (q["f"] ?? "").Split(',').ElementAtOrDefault(1) ?? "";
        var hits = Media.Search(s, q["p"] != "-2", "picture")
            .Where(i => size != "size:Large" || Large(i)).Where(i => size != "size:Wallpaper" || Huge(i)).ToList();
        int from = Int(q["s"], 0);
        var results = new JsonArray();
        foreach (var i in Page(hits, from, 100))
            results.Add(new JsonObject { ["height"] = i.Height, ["image"] = i.Full, ["image_token"] = i.Key, ["source"] = "Bing",
                ["thumbnail"] = i.Thumb, ["thumbnail_token"] = i.Key, ["title"] = i.Title, ["url"] = i.Page, ["width"] = i.Width });
        var answer = new JsonObject { ["ads"] = null, ["query"] = s, ["queryEncoded"] = Uri.EscapeDataString(s), ["response_type"] = "places", ["results"] = results,
            ["vqd"] = new JsonObject { [s] = Vqd(s) } };
        if (from + 100 < hits.Count) answer["next"] = "i.js?q=" + Uri.EscapeDataString(s) + "&o=json&p=" + (q["p"] ?? "1") + "&s=" + (from + 100) + "&u=bing&f=" + Uri.EscapeDataString(q["f"] ?? "") + "&l=us-en";
        return answer.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
