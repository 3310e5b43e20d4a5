// The banner script on a page as MelredexHead (without inline config), MelredexScript,
// MelredexPolicy and MelredexSettingsLink render it, with a config that needs consent.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const { JSDOM, CookieJar } = require("jsdom");

const script = fs.readFileSync(path.join(__dirname, "../src/wwwroot/melredex.js"), "utf8");
const config = {
    siteId: "demo", version: 1, revision: 2, siteName: "Demo", needsConsent: true,
    consentLogUrl: "http://localhost:7180/v1/sites/demo/consents",
    categories: [{ id: "necessary", services: [] },
        { id: "statistics", services: [{ name: "Stats", items: [{ name: "_id", kind: "cookie", lifetime: "", lifetimeSeconds: 90 }] }] }],
};

// The Edge answers the config URL and takes the consent log.
async function visit(cookieJar, posted = []) {
    const dom = new JSDOM(`<html><head>
<script data-site="demo" data-config="http://localhost:7180/v1/sites/demo/config" data-lang="EN">${script}</script>
</head><body>
<script type="text/plain" data-melredex-category="statistics">window.ran = (window.ran || 0) + 1</script>
<div class="melredex-policy" data-melredex-policy></div>
<a href="#" data-melredex-open>Cookie settings</a>
</body></html>`, {
        url: "https://site.test/", runScripts: "dangerously", cookieJar,
        beforeParse(window) {
            window.fetch = (url, init) => init ? (posted.push([url, JSON.parse(init.body)]), Promise.resolve())
                : Promise.resolve({ ok: url === "http://localhost:7180/v1/sites/demo/config", json: async () => config });
        },
    });
    await new Promise(resolve => setTimeout(resolve, 50));
    return dom.window;
}

test("accepting releases the held script, stores and logs the consent; a later visit releases it at load", async () => {
    const cookieJar = new CookieJar(), posted = [];
    const first = await visit(cookieJar, posted);
    const banner = first.document.querySelector(".melredex-banner");
    assert.match(banner.textContent, /^Demo stores information/);
    assert.strictEqual(first.ran, undefined);
    assert.match(first.document.querySelector("[data-melredex-policy]").textContent, /Statistics.*_idCookie2 minutes/);

    banner.querySelector("button").click();
    assert.strictEqual(first.ran, 1);
    assert.strictEqual(first.document.querySelector(".melredex-banner"), null);
    assert.deepStrictEqual(posted, [[config.consentLogUrl, { siteId: "demo", revision: 2, categories: ["necessary", "statistics"] }]]);
    assert.match(cookieJar.getCookieStringSync("https://site.test/"), /^melredex_consent=/);

    const again = await visit(cookieJar);
    assert.strictEqual(again.ran, 1);
    assert.strictEqual(again.document.querySelector(".melredex-banner"), null);
    again.document.querySelector("a[data-melredex-open]").click();
    const boxes = again.document.querySelectorAll(".melredex-banner input:checked");
    assert.deepStrictEqual(Array.from(boxes, box => box.value), ["necessary", "statistics"]);
});
