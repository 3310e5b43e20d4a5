// The banner script that MelredexHead loads. It asks for consent, keeps it in a first-party
// cookie, logs it to the Edge, releases the scripts that MelredexScript holds, reopens the settings
// from MelredexSettingsLink and fills the marker that MelredexPolicy leaves where it had no config.
// One plain script with no build step. It writes no style attributes or handlers into markup, so it
// runs under a site's CSP without 'unsafe-inline'.
(function () {
    "use strict";
    var data = document.currentScript ? document.currentScript.dataset : {};
    var COOKIE = "melredex_consent";

    // The same terms as PolicyTexts, plus the banner's own. Matched by prefix and ignoring case,
    // as PolicyTexts.For does, so anything not starting with "en" gets German.
    var T = /^en/i.test(data.lang || "") ? {
        Banner: function (site) { return site + " stores information in your browser. Necessary ones are required for it to work; all others only with your consent, which you can change at any time in the cookie settings."; },
        AcceptAll: "Accept all", NecessaryOnly: "Necessary only", Settings: "Settings", Save: "Save", Imprint: "Imprint",
        Provider: "Provider", Purpose: "Purpose", Name: "Name", Type: "Type", Lifetime: "Lifetime",
        Location: "Processed in", Transfer: "Basis of the transfer", Operator: "operator of the website",
        None: "None", PrivacyPolicy: "Privacy policy", Change: "Change cookie settings",
        NoConsent: "This website only uses necessary cookies. They need no consent.",
        Session: "session", UntilDeleted: "until deleted",
        Intro: "This website stores information in your browser (cookies, localStorage) and reads it. Necessary ones are required for it to work; all others only with your consent, which you can withdraw at any time in the cookie settings.",
        Categories: {
            necessary: ["Necessary", "Required for the website to work and to be secure. No consent needed."],
            preferences: ["Preferences", "Remember your settings and choices, e.g. for embedded content."],
            statistics: ["Statistics", "Help us understand how the website is used."],
            marketing: ["Marketing", "Used by providers to tailor ads and content across websites."]
        },
        Units: { minute: ["minute", "minutes"], hour: ["hour", "hours"], day: ["day", "days"], month: ["month", "months"], year: ["year", "years"] }
    } : {
        German: true,
        Banner: function (site) { return site + " speichert Informationen in Ihrem Browser. Notwendige sind für den Betrieb erforderlich; alle anderen nur mit Ihrer Einwilligung, die Sie jederzeit in den Cookie-Einstellungen ändern können."; },
        AcceptAll: "Alle akzeptieren", NecessaryOnly: "Nur notwendige", Settings: "Einstellungen", Save: "Speichern", Imprint: "Impressum",
        Provider: "Anbieter", Purpose: "Zweck", Name: "Name", Type: "Art", Lifetime: "Speicherdauer",
        Location: "Verarbeitung", Transfer: "Grundlage der Übermittlung", Operator: "Betreiber der Website",
        None: "Keine", PrivacyPolicy: "Datenschutzerklärung", Change: "Cookie-Einstellungen ändern",
        NoConsent: "Diese Website verwendet nur notwendige Cookies. Dafür ist keine Einwilligung erforderlich.",
        Session: "Sitzung", UntilDeleted: "bis zur Löschung",
        Intro: "Diese Website speichert Informationen in Ihrem Browser (Cookies, localStorage) und ruft sie ab. Notwendige sind für den Betrieb erforderlich; alle anderen nur mit Ihrer Einwilligung, die Sie jederzeit über die Cookie-Einstellungen widerrufen können.",
        Categories: {
            necessary: ["Notwendig", "Erforderlich, damit die Website funktioniert und sicher ist. Ohne Einwilligung (§ 165 Abs. 3 TKG 2021)."],
            preferences: ["Einstellungen", "Merken sich Ihre Einstellungen und Auswahlen, z. B. eingebettete Inhalte."],
            statistics: ["Statistik", "Helfen uns zu verstehen, wie die Website genutzt wird."],
            marketing: ["Marketing", "Werden von Anbietern genutzt, um Werbung und Inhalte über Websites hinweg anzupassen."]
        },
        Units: { minute: ["Minute", "Minuten"], hour: ["Stunde", "Stunden"], day: ["Tag", "Tage"], month: ["Monat", "Monate"], year: ["Jahr", "Jahre"] }
    };

    function el(tag, attributes) {
        var node = document.createElement(tag);
        for (var name in attributes || {}) node.setAttribute(name, attributes[name]);
        node.append.apply(node, [].slice.call(arguments, 2));
        return node;
    }

    function categoryName(id) { return (T.Categories[id] || [id])[0]; }

    // Rounds halves to even, as Math.Round in PolicyTexts.LifetimeOf does.
    function round(x) {
        var r = Math.round(x);
        return r - x === 0.5 && r % 2 ? r - 1 : r;
    }

    // The same wording as PolicyTexts.LifetimeOf.
    function lifetime(item) {
        if (item.kind === "sessionStorage") return T.Session;
        if (item.kind === "localStorage") return T.UntilDeleted;
        var s = item.lifetimeSeconds;
        if (s == null) return item.lifetime === "session" ? T.Session : item.lifetime;
        function count(n, unit) { return n + " " + T.Units[unit][n === 1 ? 0 : 1]; }
        return s < 3600 ? count(Math.max(1, round(s / 60)), "minute")
            : s < 86400 ? count(round(s / 3600), "hour")
                : s < 5184000 ? count(round(s / 86400), "day")
                    : s < 31449600 ? count(round(s / 2592000), "month")
                        : count(Math.max(1, round(s / 31536000)), "year");
    }

    // The same listing that MelredexPolicy renders.
    function fillPolicy(marker, config) {
        marker.append(el("p", null, T.Intro));
        if (!config.needsConsent) marker.append(el("p", null, T.NoConsent));
        (config.categories || []).forEach(function (category) {
            var section = el("section", null, el("h3", null, categoryName(category.id)),
                el("p", null, (T.Categories[category.id] || [])[1] || ""));
            if (!(category.services || []).length) section.append(el("p", null, T.None));
            (category.services || []).forEach(function (service) {
                var purpose = T.German && service.purposeDe ? service.purposeDe : service.purpose;
                var location = service.country == null ? null : service.transferBasis == null ? service.country
                    : service.country + " (" + T.Transfer + ": " + service.transferBasis + ")";
                var list = el("dl", null, el("dt", null, T.Provider), el("dd", null, service.controller || T.Operator));
                if (purpose != null) list.append(el("dt", null, T.Purpose), el("dd", null, purpose));
                if (location != null) list.append(el("dt", null, T.Location), el("dd", null, location));
                if (service.privacyUrl != null) list.append(el("dt", null, T.PrivacyPolicy),
                    el("dd", null, el("a", { href: service.privacyUrl, rel: "noopener noreferrer" }, service.privacyUrl)));
                var rows = el("tbody");
                (service.items || []).forEach(function (item) {
                    rows.append(el("tr", null, el("td", null, el("code", null, item.name)),
                        el("td", null, item.kind === "cookie" ? "Cookie" : item.kind), el("td", null, lifetime(item))));
                });
                section.append(el("h4", null, service.name), list, el("table", null,
                    el("thead", null, el("tr", null, el("th", null, T.Name), el("th", null, T.Type), el("th", null, T.Lifetime))),
                    rows));
            });
            marker.append(section);
        });
        if (config.needsConsent) marker.append(el("p", null, el("a", { href: "#", "data-melredex-open": "" }, T.Change)));
    }

    // The accepted categories for the config's revision, or null where none are stored for it.
    function stored(config) {
        var match = document.cookie.match(new RegExp("(?:^|;\\s*)" + COOKIE + "=([^;]*)"));
        try {
            var consent = match && JSON.parse(decodeURIComponent(match[1]));
            return consent && consent.revision === (config.revision || 0) ? consent.categories : null;
        } catch (e) {
            return null;
        }
    }

    // Each held script of an accepted category becomes a new script element, which the browser runs.
    function release(categories) {
        document.querySelectorAll('script[type="text/plain"][data-melredex-category]').forEach(function (held) {
            if (categories.indexOf(held.getAttribute("data-melredex-category")) < 0) return;
            var script = document.createElement("script");
            [].forEach.call(held.attributes, function (a) { if (a.name !== "type") script.setAttribute(a.name, a.value); });
            if (held.hasAttribute("data-melredex-type")) script.type = held.getAttribute("data-melredex-type");
            script.text = held.text;
            held.replaceWith(script);
        });
    }

    var banner = null;

    function choose(config, categories) {
        categories = ["necessary"].concat(categories.filter(function (id) { return id !== "necessary"; }));
        var days = config.consentLifetimeDays == null ? 365 : config.consentLifetimeDays;
        document.cookie = COOKIE + "=" + encodeURIComponent(JSON.stringify({ revision: config.revision || 0, categories: categories })) +
            "; max-age=" + days * 86400 + "; path=/; SameSite=Lax";
        banner.remove();
        banner = null;
        release(categories);
        if (config.consentLogUrl)
            fetch(config.consentLogUrl, {
                method: "POST", headers: { "Content-Type": "application/json" }, keepalive: true,
                body: JSON.stringify({ siteId: config.siteId || data.site, revision: config.revision || 0, categories: categories })
            }).catch(function () { });
    }

    function button(text, onClick) {
        var node = el("button", { type: "button" }, text);
        node.style.margin = "0.5em 0.5em 0 0";
        node.addEventListener("click", onClick);
        return node;
    }

    // The banner, or with settings the checkboxes right away, showing the stored choice.
    function open(config, settings) {
        if (banner) banner.remove();
        var ids = (config.categories || []).map(function (category) { return category.id; });
        var accepted = stored(config) || [];
        var boxes = el("div");
        ids.forEach(function (id) {
            var box = el("input", { type: "checkbox", value: id });
            box.checked = id === "necessary" || accepted.indexOf(id) >= 0;
            box.disabled = id === "necessary";
            var label = el("label", null, box, " " + categoryName(id));
            label.style.display = "block";
            boxes.append(label);
        });
        boxes.append(button(T.Save, function () {
            choose(config, Array.from(boxes.querySelectorAll("input:checked"), function (box) { return box.value; }));
        }));
        boxes.style.display = settings ? "block" : "none";
        var text = el("p", null, T.Banner(config.siteName || location.hostname));
        if (config.privacyUrl) text.append(" ", el("a", { href: config.privacyUrl }, T.PrivacyPolicy));
        if (config.imprintUrl) text.append(" ", el("a", { href: config.imprintUrl }, T.Imprint));
        banner = el("div", { class: "melredex-banner", role: "dialog" }, text,
            button(T.AcceptAll, function () { choose(config, ids); }),
            button(T.NecessaryOnly, function () { choose(config, []); }),
            button(T.Settings, function () { boxes.style.display = "block"; }),
            boxes);
        Object.assign(banner.style, {
            position: "fixed", left: "1em", right: "1em", bottom: "1em", maxWidth: "40em", margin: "0 auto",
            padding: "1em", background: "#fff", color: "#222", border: "1px solid #888", zIndex: "2147483647"
        });
        document.body.append(banner);
    }

    function start(config) {
        var accepted = stored(config);
        release(["necessary"].concat(accepted || []));
        document.querySelectorAll("[data-melredex-policy]").forEach(function (marker) { fillPolicy(marker, config); });
        document.addEventListener("click", function (event) {
            if (!event.target.closest("[data-melredex-open]")) return;
            event.preventDefault();
            open(config, true);
        });
        if (config.needsConsent && !accepted) open(config, false);
    }

    // The inline config where MelredexHead had one, else the Edge's config URL.
    var inline = document.getElementById("melredex-config");
    var config = inline ? Promise.resolve(JSON.parse(inline.textContent))
        : data.config ? fetch(data.config).then(function (response) { return response.ok ? response.json() : null; })
            : Promise.resolve(null);
    var ready = new Promise(function (resolve) {
        if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", resolve);
        else resolve();
    });
    Promise.all([config, ready]).then(function (results) {
        if (results[0]) start(results[0]);
    }).catch(function (error) { console.warn("melredex:", error); });
})();
