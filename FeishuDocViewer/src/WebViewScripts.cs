/*
 * Builds the JavaScript that a WebView host injects into a hosted wiki document page. The scripts
 * cover page cleanup, a loading mask, password auto-fill, a page-width controller, a
 * document-ready probe and a section scroll. Templates are constant strings, and the factory
 * methods swap their placeholder tokens for JSON-serialized values or invariant-culture numbers.
 * The ready probe and the width controller report back through the WebView postMessage channel,
 * tagged with the navigation version they were built with. Most scripts register a stop handle on
 * window and stop an earlier instance first, so a new injection replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace FeishuDocViewer
{
    /// <summary>
    /// Keeps no state on the C# side. Every factory call rebuilds its script from a template, so
    /// the host can re-inject freely; any per-page state lives in window globals inside the scripts
    /// themselves.
    /// </summary>
    internal static class WebViewScripts
    {
        /// <summary>
        /// Used as-is because it has no placeholders. A window flag makes a second run in the same
        /// page do nothing. ensureStyle retries every 20 ms until document.head exists, and the
        /// fixed element id stops a second copy of the style. The style hides sidebars, headers,
        /// navigation and help or comment buttons, and it zeroes the left offsets and side padding
        /// those elements left behind. The keydown listener is registered in the capture phase, so
        /// Ctrl+P or Cmd+P is cancelled before page handlers see it.
        /// </summary>
        public const string Bootstrap = @"(function () {
    if (window.__feishuViewerBootstrapInstalled) return;
    window.__feishuViewerBootstrapInstalled = true;

    function ensureStyle() {
        if (!document.head) {
            window.setTimeout(ensureStyle, 20);
            return;
        }

        if (document.getElementById('feishu-viewer-style')) return;

        const style = document.createElement('style');
        style.id = 'feishu-viewer-style';
        style.textContent = `
            .vmok-sidebar-container,
            .wiki-sidebar-wrap,
            .wiki-list-container,
            .wiki-sidebar-wrapper,
            .wiki-tree-wrap,
            .wiki-flexible-line-v2,
            #wiki-sidebar-skeleton-id,
            .navigation-bar-wrapper,
            .navigation-bar,
            .note-title,
            .note-title--header-flexible,
            .wiki-header,
            .ud-header,
            .doc-header-cover,
            .doc-header-cover-v2,
            .wiki-header-container,
            .page-block-header-top,
            .docx-comment__first-comment-btn,
            .gpf-biz-help-center__trigger-button,
            .help-block.group-btns {
                display: none !important;
            }

            .bear-web-x-container {
                width: 100% !important;
                left: 0 !important;
                margin: 0 !important;
                padding: 10px 0 0 !important;
            }

            .docx-document-container {
                padding-left: 0 !important;
                padding-right: 0 !important;
            }

            .page-block-header {
                padding-top: 0 !important;
                margin-top: 0 !important;
            }

            .app-main-header-flexible {
                padding-top: 0 !important;
            }

            .app-main.main__content {
                margin-left: 0 !important;
                left: 0 !important;
            }
        `;
        document.head.appendChild(style);
    }

    window.addEventListener('keydown', function (event) {
        if ((event.ctrlKey || event.metaKey) && String(event.key).toLowerCase() === 'p') {
            event.preventDefault();
            event.stopPropagation();
        }
    }, true);

    ensureStyle();
})();";

        private const string DocumentLoadingMaskBootstrapTemplate = @"(function () {
    if (window.top !== window) return;

    const allowedDocumentKeys = __DOCUMENT_KEYS_JSON__;

    function getCurrentDocumentKey() {
        if (window.location.protocol !== 'https:' ||
            window.location.hostname.toLowerCase() !== 'docs-tenant.example' ||
            (window.location.port && window.location.port !== '443')) {
            return null;
        }

        const path = window.location.pathname.replace(/\/+$/, '');
        if (!/^\/wiki\/[^/]+$/.test(path)) return null;
        return 'https://docs-tenant.example' + path;
    }

    const currentDocumentKey = getCurrentDocumentKey();
    if (!currentDocumentKey || allowedDocumentKeys.indexOf(currentDocumentKey) < 0) return;
    if (window.__feishuViewerDocumentLoadingMask) return;

    const maskId = 'feishu-viewer-document-loading-mask';
    const styleId = 'feishu-viewer-document-loading-mask-style';
    let observer = null;

    function hasDocumentContent() {
        const root = document.querySelector('.page-block.root-block') ||
            document.querySelector('.docx-document-container');
        if (!root) return false;

        return Boolean(
            root.querySelector('.ace-line') ||
            root.querySelector('[data-block-id]') ||
            root.querySelector('img, video')
        );
    }

    function removeMask() {
        const mask = document.getElementById(maskId);
        if (mask && mask.parentNode) mask.parentNode.removeChild(mask);
        if (observer) {
            observer.disconnect();
            observer = null;
        }
        document.removeEventListener('DOMContentLoaded', ensureMask);
    }

    function ensureStyle() {
        if (document.getElementById(styleId)) return;
        const styleParent = document.head || document.documentElement;
        if (!styleParent) return;

        const style = document.createElement('style');
        style.id = styleId;
        style.textContent = `
            @keyframes feishu-viewer-document-loading-spin {
                to { transform: rotate(360deg); }
            }

            #${maskId} .feishu-viewer-document-loading-spinner {
                width: 28px;
                height: 28px;
                border: 3px solid #dce4f2;
                border-top-color: #3370ff;
                border-radius: 50%;
                animation: feishu-viewer-document-loading-spin 0.8s linear infinite;
            }
        `;
        styleParent.appendChild(style);
    }

    function ensureMask() {
        if (hasDocumentContent()) {
            removeMask();
            return;
        }

        const maskParent = document.body || document.documentElement;
        if (!maskParent) return;

        ensureStyle();
        if (document.getElementById(maskId)) return;

        const mask = document.createElement('div');
        mask.id = maskId;
        mask.setAttribute('role', 'status');
        mask.setAttribute('aria-live', 'polite');
        mask.setAttribute('aria-label', '正在加载帮助文档');
        Object.assign(mask.style, {
            position: 'fixed',
            inset: '0',
            zIndex: '2147483647',
            display: 'flex',
            flexDirection: 'column',
            alignItems: 'center',
            justifyContent: 'center',
            gap: '14px',
            boxSizing: 'border-box',
            background: '#ffffff',
            color: '#4e5969',
            fontFamily: 'Segoe UI, Microsoft YaHei UI, sans-serif',
            fontSize: '14px'
        });

        const spinner = document.createElement('div');
        spinner.className = 'feishu-viewer-document-loading-spinner';
        spinner.setAttribute('aria-hidden', 'true');

        const message = document.createElement('div');
        message.textContent = '正在加载帮助文档…';

        mask.appendChild(spinner);
        mask.appendChild(message);
        maskParent.appendChild(mask);
    }

    window.__feishuViewerDocumentLoadingMask = { remove: removeMask };
    observer = new MutationObserver(function () {
        ensureMask();
    });
    observer.observe(document, { childList: true, subtree: true });
    document.addEventListener('DOMContentLoaded', ensureMask);
    ensureMask();
})();";

        /// <summary>
        /// Polls every 500 ms and stops after 120 attempts (about 60 seconds) or 3 submissions. The
        /// stop handle is published before the key check, so a later injection can always cancel
        /// this one. setNativeValue resets the element's value tracker to the old value before
        /// dispatching input and change, so a tracker that compares values treats the event as a
        /// real change. The click fires 300 ms after filling. If the password input is still
        /// visible 2000 ms after a submit, the script fills and submits again. Once submitted, the
        /// input vanishing ends the loop.
        /// </summary>
        private const string PasswordAutoFillTemplate =
            @"(function () {
    const targetPassword = __PASSWORD_JSON__;
    const expectedDocumentKey = __DOCUMENT_KEY_JSON__;
    const maxAttempts = 120;
    const maxRetries = 3;
    let attempts = 0;
    let retries = 0;
    let submitted = false;
    let lastSubmitAt = 0;

    const previous = window.__feishuViewerPasswordAutoFill;
    if (previous && typeof previous.stop === 'function') {
        previous.stop();
    }

    let timer = 0;

    function getCurrentDocumentKey() {
        if (window.location.protocol !== 'https:' ||
            window.location.hostname.toLowerCase() !== 'docs-tenant.example' ||
            (window.location.port && window.location.port !== '443')) {
            return null;
        }

        const path = window.location.pathname.replace(/\/+$/, '');
        if (!/^\/wiki\/[^/]+$/.test(path)) return null;
        return 'https://docs-tenant.example' + path;
    }

    function stop() {
        if (timer) window.clearInterval(timer);
        timer = 0;
    }

    window.__feishuViewerPasswordAutoFill = { stop: stop };
    if (getCurrentDocumentKey() !== expectedDocumentKey) return;

    function isVisible(element) {
        return Boolean(element && element.getClientRects().length > 0 &&
            window.getComputedStyle(element).visibility !== 'hidden' &&
            window.getComputedStyle(element).display !== 'none');
    }

    function setNativeValue(element, value) {
        const lastValue = element.value;
        element.value = value;
        const tracker = element._valueTracker;
        if (tracker) tracker.setValue(lastValue);
        element.dispatchEvent(new Event('input', { bubbles: true }));
        element.dispatchEvent(new Event('change', { bubbles: true }));
    }

    function findPasswordInput() {
        const candidates = Array.from(document.querySelectorAll('input.password-input'));
        return candidates.find(isVisible) || null;
    }

    function findSubmitButton(input) {
        const form = input && input.closest('form');
        const formButton = form && form.querySelector('button.password-required-button');
        if (isVisible(formButton)) return formButton;

        const candidates = Array.from(
            document.querySelectorAll('button.password-required-button'));
        return candidates.find(isVisible) || null;
    }

    timer = window.setInterval(function () {
        if (getCurrentDocumentKey() !== expectedDocumentKey) {
            stop();
            return;
        }

        attempts += 1;
        const input = findPasswordInput();
        if (!input) {
            if (submitted || attempts >= maxAttempts) stop();
            return;
        }

        if (submitted) {
            if (Date.now() - lastSubmitAt < 2000) return;
            if (retries >= maxRetries) {
                stop();
                return;
            }
            submitted = false;
        }

        setNativeValue(input, targetPassword);
        const button = findSubmitButton(input);
        if (button) {
            submitted = true;
            retries += 1;
            lastSubmitAt = Date.now();
            window.setTimeout(function () { button.click(); }, 300);
        }

        if (attempts >= maxAttempts || retries >= maxRetries) {
            stop();
        }
    }, 500);
})();";

        /// <summary>
        /// Maps the config value to a native class: 'default' becomes standard, 'wide' becomes
        /// large, 'full' stays full, and anything else reports 'unsupported-mode'. check runs every
        /// 100 ms for up to 300 attempts (about 30 seconds) and swaps the width class on
        /// .page-main. Once the class matches, a 500 ms maintenance loop keeps it in place, a
        /// resize event follows after 50 ms, and 'applied' is posted after 300 ms with before and
        /// after measurements. notify posts at most once, and any other status calls stop. stop
        /// restores the saved classes and inline styles. In full mode, 66px margins on each side
        /// explain the 132px subtracted from the width.
        /// </summary>
        private const string PageWidthApplyTemplate = @"(function () {
    if (window.top !== window) return;

    const expectedDocumentKey = __DOCUMENT_KEY_JSON__;
    const requestedMode = __PAGE_WIDTH_MODE_JSON__;
    const navigationVersion = __NAVIGATION_VERSION__;
    const requestId = __REQUEST_ID_JSON__;
    const nativeMode = requestedMode === 'default'
        ? 'standard'
        : requestedMode === 'wide'
            ? 'large'
            : requestedMode === 'full'
                ? 'full'
                : null;
    const nativeClasses = [
        'docx-width-mode-standard',
        'docx-width-mode-large',
        'docx-width-mode-full'
    ];
    // NavigationCompleted may still precede the password page completing its
    // transition to the document body. Keep the lightweight lookup alive long
    // enough for a cold network load before reporting that the Feishu DOM changed.
    const maxAttempts = 300;
    let attempts = 0;
    let startupTimer = 0;
    let maintenanceTimer = 0;
    let layoutRefreshTimer = 0;
    let diagnosticTimer = 0;
    let stopped = false;
    let reported = false;
    let managedPage = null;
    let managedPageItem = null;
    let originalModeClasses = [];
    let originalInlineLayout = null;

    const previous = window.__feishuViewerPageWidthController;
    if (previous && typeof previous.stop === 'function') {
        previous.stop();
    }

    function getCurrentDocumentKey() {
        if (window.location.protocol !== 'https:' ||
            window.location.hostname.toLowerCase() !== 'docs-tenant.example' ||
            (window.location.port && window.location.port !== '443')) {
            return null;
        }

        const path = window.location.pathname.replace(/\/+$/, '');
        if (!/^\/wiki\/[^/]+$/.test(path)) return null;
        return 'https://docs-tenant.example' + path;
    }

    function stop() {
        stopped = true;
        if (startupTimer) window.clearInterval(startupTimer);
        if (maintenanceTimer) window.clearInterval(maintenanceTimer);
        if (layoutRefreshTimer) window.clearTimeout(layoutRefreshTimer);
        if (diagnosticTimer) window.clearTimeout(diagnosticTimer);
        startupTimer = 0;
        maintenanceTimer = 0;
        layoutRefreshTimer = 0;
        diagnosticTimer = 0;
        restoreOriginalLayout();
    }

    function notify(status, details) {
        if (reported || stopped) return;
        reported = true;
        if (startupTimer) window.clearInterval(startupTimer);
        startupTimer = 0;
        if (status !== 'applied') stop();
        window.chrome.webview.postMessage(JSON.stringify({
            type: 'page-width-result',
            navigationVersion: navigationVersion,
            documentKey: expectedDocumentKey,
            requestedMode: requestedMode,
            requestId: requestId,
            status: status,
            details: details || null
        }));
    }

    function detectNativeMode(page) {
        if (page.classList.contains('docx-width-mode-standard')) return 'standard';
        if (page.classList.contains('docx-width-mode-large')) return 'large';
        if (page.classList.contains('docx-width-mode-full')) return 'full';
        return null;
    }

    function measureElement(element) {
        if (!element) return null;
        const rect = element.getBoundingClientRect();
        const style = window.getComputedStyle(element);
        return {
            className: String(element.className || ''),
            inlineStyle: element.getAttribute('style'),
            width: Math.round(rect.width * 10) / 10,
            left: Math.round(rect.left * 10) / 10,
            right: Math.round(rect.right * 10) / 10,
            cssWidth: style.width,
            maxWidth: style.maxWidth,
            marginLeft: style.marginLeft,
            marginRight: style.marginRight,
            paddingLeft: style.paddingLeft,
            paddingRight: style.paddingRight
        };
    }

    function captureLayout(page) {
        return {
            viewportWidth: window.innerWidth,
            devicePixelRatio: window.devicePixelRatio,
            nativeMode: detectNativeMode(page),
            page: measureElement(page),
            pageItem: measureElement(page.querySelector('.page-main-item')),
            rootBlock: measureElement(page.querySelector('.page-block.root-block')),
            whiteboardBlock: measureElement(
                page.querySelector('.docx-whiteboard-block')
            ),
            whiteboardAlign: measureElement(page.querySelector('.whiteboard_align')),
            whiteboardContainer: measureElement(
                page.querySelector('.whiteboard-block_container')
            ),
            catalogue: measureElement(document.querySelector('.catalogue-container')),
            wikiSidebar: measureElement(document.querySelector('.wiki-sidebar-wrap')),
            appMain: measureElement(document.querySelector('.app-main.main__content'))
        };
    }

    function rememberOriginalLayout(page, pageItem) {
        if (managedPage === page && managedPageItem === pageItem) return;
        restoreOriginalLayout();
        managedPage = page;
        managedPageItem = pageItem;
        originalModeClasses = nativeClasses.filter(function (className) {
            return page.classList.contains(className);
        });
        originalInlineLayout = {};
        for (const propertyName of [
            'width',
            'margin-left',
            'margin-right',
            'transition'
        ]) {
            originalInlineLayout[propertyName] = {
                value: pageItem.style.getPropertyValue(propertyName),
                priority: pageItem.style.getPropertyPriority(propertyName)
            };
        }
    }

    function restoreOriginalLayout() {
        if (managedPage) {
            for (const className of nativeClasses) managedPage.classList.remove(className);
            for (const className of originalModeClasses) managedPage.classList.add(className);
        }
        if (managedPageItem && originalInlineLayout) {
            for (const propertyName of Object.keys(originalInlineLayout)) {
                const original = originalInlineLayout[propertyName];
                if (original.value) {
                    managedPageItem.style.setProperty(
                        propertyName,
                        original.value,
                        original.priority
                    );
                } else {
                    managedPageItem.style.removeProperty(propertyName);
                }
            }
        }
        managedPage = null;
        managedPageItem = null;
        originalModeClasses = [];
        originalInlineLayout = null;
    }

    function applyManagedInlineLayout(page, mode) {
        const pageItem = page.querySelector('.page-main-item');
        if (!pageItem) return false;
        rememberOriginalLayout(page, pageItem);
        pageItem.style.setProperty('transition', 'none');
        if (mode === 'full') {
            pageItem.style.setProperty('width', 'calc(100% - 132px)');
            pageItem.style.setProperty('margin-left', '66px');
            pageItem.style.setProperty('margin-right', '66px');
        } else {
            pageItem.style.removeProperty('width');
            pageItem.style.removeProperty('margin-left');
            pageItem.style.removeProperty('margin-right');
        }
        return true;
    }

    function applyMode(page, mode) {
        const pageItem = page.querySelector('.page-main-item');
        if (!pageItem) return false;
        rememberOriginalLayout(page, pageItem);
        for (const className of nativeClasses) page.classList.remove(className);
        page.classList.add('docx-width-mode');
        page.classList.add('docx-width-mode-' + mode);
        return applyManagedInlineLayout(page, mode);
    }

    function scheduleNativeLayoutRefresh() {
        if (layoutRefreshTimer) window.clearTimeout(layoutRefreshTimer);
        layoutRefreshTimer = window.setTimeout(function () {
            layoutRefreshTimer = 0;
            if (stopped || getCurrentDocumentKey() !== expectedDocumentKey) return;
            // Feishu recalculates embedded whiteboard dimensions from its resize
            // listener. Changing only the native width class leaves the old inline
            // whiteboard width behind when the Wiki sidebar is hidden.
            window.dispatchEvent(new Event('resize'));
        }, 50);
    }

    function maintainMode() {
        if (stopped) return;
        if (getCurrentDocumentKey() !== expectedDocumentKey) {
            stop();
            return;
        }

        const page = document.querySelector('.page-main');
        if (!page) return;
        const pageItem = page.querySelector('.page-main-item');
        const inlineLayoutBefore = pageItem
            ? [
                pageItem.style.getPropertyValue('width'),
                pageItem.style.getPropertyValue('margin-left'),
                pageItem.style.getPropertyValue('margin-right'),
                pageItem.style.getPropertyValue('transition')
            ].join('|')
            : '';
        if (detectNativeMode(page) !== nativeMode) {
            applyMode(page, nativeMode);
        } else {
            applyManagedInlineLayout(page, nativeMode);
        }
        const currentPageItem = page.querySelector('.page-main-item');
        const inlineLayoutAfter = currentPageItem
            ? [
                currentPageItem.style.getPropertyValue('width'),
                currentPageItem.style.getPropertyValue('margin-left'),
                currentPageItem.style.getPropertyValue('margin-right'),
                currentPageItem.style.getPropertyValue('transition')
            ].join('|')
            : '';
        if (inlineLayoutBefore !== inlineLayoutAfter) {
            scheduleNativeLayoutRefresh();
        }
    }

    function check() {
        if (stopped) return;
        if (getCurrentDocumentKey() !== expectedDocumentKey) {
            stop();
            return;
        }

        attempts += 1;
        const page = document.querySelector('.page-main');
        if (page) {
            const before = captureLayout(page);
            const layoutReleased = applyMode(page, nativeMode);
            if (layoutReleased && detectNativeMode(page) === nativeMode) {
                if (startupTimer) window.clearInterval(startupTimer);
                startupTimer = 0;
                maintenanceTimer = window.setInterval(maintainMode, 500);
                scheduleNativeLayoutRefresh();
                diagnosticTimer = window.setTimeout(function () {
                    diagnosticTimer = 0;
                    const currentPage = document.querySelector('.page-main');
                    notify('applied', JSON.stringify({
                        before: before,
                        after: currentPage ? captureLayout(currentPage) : null
                    }));
                }, 300);
                return;
            }
        }

        if (attempts >= maxAttempts) {
            notify('unavailable', JSON.stringify({
                pageFound: Boolean(document.querySelector('.page-main')),
                requestedNativeMode: nativeMode
            }));
        }
    }

    window.__feishuViewerPageWidthController = { stop: stop };
    if (getCurrentDocumentKey() !== expectedDocumentKey) return;
    if (!nativeMode) {
        notify('unavailable', 'unsupported-mode');
        return;
    }
    startupTimer = window.setInterval(check, 100);
    check();
})();";

        /// <summary>
        /// Checks every 250 ms and gives up after 120 checks (about 30 seconds), posting timedOut
        /// true. Once a text line, block id or image or video appears under the document root,
        /// polling stops and the ready message is posted 350 ms later with timedOut false, giving
        /// the content a moment to settle. notify calls stop first, so only one message is ever
        /// posted per instance, and a newer injection's stop also cancels a pending delayed notify.
        /// </summary>
        private const string DocumentReadyTemplate =
            @"(function () {
    const navigationVersion = __NAVIGATION_VERSION__;
    const previousProbe = window.__feishuViewerReadyProbe;
    if (previousProbe && typeof previousProbe.stop === 'function') {
        previousProbe.stop();
    }

    let stopped = false;
    let attempts = 0;
    let readyDelay = 0;
    let interval = 0;

    function stop() {
        stopped = true;
        if (interval) window.clearInterval(interval);
        if (readyDelay) window.clearTimeout(readyDelay);
    }

    function notify(timedOut) {
        if (stopped) return;
        stop();
        window.chrome.webview.postMessage(JSON.stringify({
            type: 'document-ready',
            navigationVersion: navigationVersion,
            timedOut: timedOut
        }));
    }

    function hasDocumentContent() {
        const root = document.querySelector('.page-block.root-block') ||
            document.querySelector('.docx-document-container');
        if (!root) return false;

        return Boolean(
            root.querySelector('.ace-line') ||
            root.querySelector('[data-block-id]') ||
            root.querySelector('img, video')
        );
    }

    function check() {
        if (stopped) return;
        attempts += 1;

        if (hasDocumentContent()) {
            readyDelay = window.setTimeout(function () { notify(false); }, 350);
            window.clearInterval(interval);
            interval = 0;
            return;
        }

        if (attempts >= 120) {
            notify(true);
        }
    }

    interval = window.setInterval(check, 250);
    window.__feishuViewerReadyProbe = { stop: stop };
    check();
})();";

        private const string ScrollTemplate = @"(function () {
    const requestedTitle = __SECTION_JSON__;
    const scanAttempt = __SCAN_ATTEMPT__;

    function normalize(value) {
        return String(value || '')
            .replace(/[\u200B-\u200D\uFEFF]/g, '')
            .trim()
            .replace(/\s+/g, ' ');
    }

    function isVisible(element) {
        if (!element || element.getClientRects().length === 0) return false;
        const style = window.getComputedStyle(element);
        return style.display !== 'none' && style.visibility !== 'hidden';
    }

    function describeElement(element) {
        if (!element) return null;
        const className = typeof element.className === 'string'
            ? element.className.replace(/\s+/g, '.')
            : '';
        const text = normalize(element.innerText || element.textContent).slice(0, 120);
        return `${String(element.tagName || element.nodeName || '').toLowerCase()}${className ? '.' + className : ''}:${text}`;
    }

    function findByTextNode(root, target) {
        const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
        let node;
        while ((node = walker.nextNode())) {
            if (normalize(node.nodeValue) !== target) continue;

            const parent = node.parentElement;
            const scrollTarget = parent &&
                (parent.closest('[data-block-id], .docx-block, .page-block') || parent);
            if (scrollTarget && isVisible(scrollTarget)) return scrollTarget;
        }

        return null;
    }

    function findNativeAnchor(target) {
        const links = document.querySelectorAll('a[href*=""#""]');
        const currentPath = window.location.pathname.replace(/\/+$/, '');

        for (const link of links) {
            const href = link.getAttribute('href');
            if (!href) continue;

            let uri;
            try {
                uri = new URL(href, window.location.href);
            } catch (_) {
                continue;
            }

            if (uri.protocol !== 'https:' ||
                uri.hostname.toLowerCase() !== 'docs-tenant.example' ||
                uri.pathname.replace(/\/+$/, '') !== currentPath ||
                !uri.hash) {
                continue;
            }

            const label = normalize(
                link.innerText ||
                link.textContent ||
                link.getAttribute('aria-label') ||
                link.getAttribute('title')
            );
            if (label === target) {
                return { link: link, hash: uri.hash };
            }
        }

        return null;
    }

    function buildDiagnostics(root, target) {
        const selectors = [
            '.ace-line',
            '[data-block-id]',
            '[data-block-type]',
            '[class*=""heading""]',
            '.page-block',
            '.docx-block'
        ];
        const counts = selectors.map(function (selector) {
            return `${selector}=${root.querySelectorAll(selector).length}`;
        });
        const possibleScrollers = [
            document.scrollingElement,
            document.querySelector('.docx-scroll-container'),
            document.querySelector('.bear-web-x-container'),
            document.querySelector('.docx-document-container')
        ].filter(Boolean);
        const scrollers = possibleScrollers.map(function (element) {
            return `${describeElement(element)}[top=${Math.round(element.scrollTop || 0)},height=${Math.round(element.clientHeight || 0)},scrollHeight=${Math.round(element.scrollHeight || 0)}]`;
        });
        const samples = [];
        const candidates = root.querySelectorAll('.ace-line, [data-block-id], [class*=""heading""]');
        for (let index = candidates.length - 1; index >= 0 && samples.length < 8; index--) {
            const description = describeElement(candidates[index]);
            if (description && !samples.includes(description)) samples.unshift(description);
        }

        return [
            `url=${location.href}`,
            `root=${describeElement(root)}`,
            `bodyContainsTarget=${normalize(document.body && document.body.innerText).includes(target)}`,
            `counts=${counts.join(',')}`,
            `scrollers=${scrollers.join(' | ')}`,
            `tail=${samples.join(' | ')}`
        ].join('; ');
    }

    function buildScanSnapshot(root) {
        const texts = [];
        const candidates = root.querySelectorAll(
            '[data-block-type*=""heading""], [class*=""heading""], .ace-line'
        );
        for (const candidate of candidates) {
            const text = normalize(candidate.innerText || candidate.textContent);
            if (text && text.length <= 80 && !texts.includes(text)) texts.push(text);
        }

        return texts.slice(0, 12).join(' | ');
    }

    function scrollToTop() {
        window.scrollTo({ top: 0, left: 0, behavior: 'auto' });
        const root = document.querySelector('.page-block.root-block');
        const possibleScrollers = [
            document.scrollingElement,
            document.documentElement,
            document.body,
            root && root.closest('.docx-scroll-container'),
            document.querySelector('.bear-web-x-container'),
            document.querySelector('.docx-document-container')
        ];

        for (const element of possibleScrollers) {
            if (element && typeof element.scrollTo === 'function') {
                element.scrollTo({ top: 0, left: 0, behavior: 'auto' });
            } else if (element) {
                element.scrollTop = 0;
            }
        }
    }

    function findPrimaryScroller() {
        const root = document.querySelector('.page-block.root-block');
        const candidates = [
            document.scrollingElement,
            document.documentElement,
            document.body,
            root && root.closest('.docx-scroll-container'),
            document.querySelector('.bear-web-x-container'),
            document.querySelector('.docx-document-container')
        ].filter(Boolean);

        let ancestor = root && root.parentElement;
        while (ancestor) {
            candidates.push(ancestor);
            ancestor = ancestor.parentElement;
        }

        let selected = null;
        let selectedRange = 0;
        for (const element of candidates) {
            const range = (element.scrollHeight || 0) - (element.clientHeight || 0);
            if (range > selectedRange) {
                selected = element;
                selectedRange = range;
            }
        }

        return selectedRange > 1 ? selected : null;
    }

    const target = normalize(requestedTitle);
    if (!target) {
        scrollToTop();
        return { status: 'top', matchedText: null };
    }

    // Prefer Feishu's own document-outline anchor. The anchor is resolved
    // from the live page so block IDs are never persisted in product code.
    const nativeAnchor = findNativeAnchor(target);
    if (nativeAnchor) {
        try {
            nativeAnchor.link.click();
            if (window.location.hash !== nativeAnchor.hash) {
                window.location.hash = nativeAnchor.hash;
            }
        } catch (_) {
            window.location.hash = nativeAnchor.hash;
        }

        return {
            status: 'native-anchor',
            matchedText: target,
            matchMode: 'document-outline',
            hash: nativeAnchor.hash
        };
    }

    const root = document.querySelector('.page-block.root-block') || document;
    const headingSelector = [
        'h2',
        'h3',
        '[data-block-type=""heading2""]',
        '[data-block-type=""heading3""]',
        '[data-block-type=""heading-2""]',
        '[data-block-type=""heading-3""]',
        '.docx-heading2-block',
        '.docx-heading3-block',
        '.heading2',
        '.heading3',
        '.heading-2',
        '.heading-3'
    ].join(',');

    const seen = new Set();
    for (const heading of root.querySelectorAll(headingSelector)) {
        const scrollTarget = heading.closest('[data-block-id], .docx-block, .page-block') || heading;
        if (seen.has(scrollTarget)) continue;
        seen.add(scrollTarget);

        const textElement = heading.querySelector('.ace-line') || heading;
        const text = normalize(textElement.innerText || textElement.textContent);
        if (text === target && isVisible(scrollTarget)) {
            scrollTarget.scrollIntoView({ behavior: 'auto', block: 'start', inline: 'nearest' });
            return { status: 'found', matchedText: text, matchMode: 'heading' };
        }
    }

    // Feishu periodically changes heading class names. Keep exact-title semantics,
    // but fall back to visible text lines inside document blocks when that happens.
    const fallbackSeen = new Set();
    const textLineSelector = '.ace-line, [data-block-id]';
    for (const candidate of root.querySelectorAll(textLineSelector)) {
        const scrollTarget = candidate.closest('[data-block-id], .docx-block, .page-block') || candidate;
        if (fallbackSeen.has(scrollTarget)) continue;
        fallbackSeen.add(scrollTarget);

        const textElement = candidate.matches('.ace-line')
            ? candidate
            : (candidate.querySelector('.ace-line') || candidate);
        const text = normalize(textElement.innerText || textElement.textContent);
        if (text === target && isVisible(scrollTarget)) {
            scrollTarget.scrollIntoView({ behavior: 'auto', block: 'start', inline: 'nearest' });
            return { status: 'found', matchedText: text, matchMode: 'text-line' };
        }
    }

    const textNodeTarget = findByTextNode(root, target);
    if (textNodeTarget) {
        textNodeTarget.scrollIntoView({ behavior: 'auto', block: 'start', inline: 'nearest' });
        return { status: 'found', matchedText: target, matchMode: 'text-node' };
    }

    // Feishu virtualizes long documents, so sections outside the viewport do not
    // exist in the DOM yet. Move through the real scroller and let the host retry
    // after each render pass until the exact title appears or the end is reached.
    const scroller = findPrimaryScroller();
    if (scroller) {
        const maxTop = Math.max(0, scroller.scrollHeight - scroller.clientHeight);
        const currentTop = Math.max(0, scroller.scrollTop || 0);
        if (scanAttempt === 0 && currentTop > 1) {
            scroller.scrollTo({ top: 0, left: 0, behavior: 'auto' });
            return {
                status: 'scanning',
                scanTop: currentTop,
                nextScanTop: 0,
                maxTop: maxTop,
                scanSnapshot: buildScanSnapshot(root)
            };
        }

        if (currentTop < maxTop - 1) {
            const step = Math.max(240, Math.floor(scroller.clientHeight * 0.5));
            const nextTop = Math.min(maxTop, currentTop + step);
            scroller.scrollTo({ top: nextTop, left: 0, behavior: 'auto' });
            return {
                status: 'scanning',
                scanTop: currentTop,
                nextScanTop: nextTop,
                maxTop: maxTop,
                scanSnapshot: buildScanSnapshot(root)
            };
        }
    }

    const diagnostics = buildDiagnostics(root, target);
    scrollToTop();
    return { status: 'not-found', matchedText: null, matchMode: null, diagnostics: diagnostics };
})();";

        /// <summary>
        /// The navigation version is the only value substituted. It is echoed in the
        /// 'document-ready' message, so a result can be tied to the navigation that injected the
        /// probe.
        /// </summary>
        public static string CreateDocumentReadyProbe(long navigationVersion)
        {
            // Formats with the invariant culture so the substituted digits are always a plain
            // numeric literal in the script, independent of the host's current culture settings.
            return DocumentReadyTemplate.Replace(
                "__NAVIGATION_VERSION__",
                navigationVersion.ToString(CultureInfo.InvariantCulture));
        }

        internal static string CreateDocumentLoadingMaskBootstrapScript(
            IReadOnlyCollection<string> documentKeys)
        {
            // Rejects null up front. Otherwise the serializer would write null into the template,
            // and the script would then fail calling indexOf on it when a wiki page loads.
            if (documentKeys == null) throw new ArgumentNullException("documentKeys");
            // Serializing the collection yields a JSON array of strings, which is also a valid
            // JavaScript array literal. The script uses it with indexOf for exact membership. An
            // empty collection makes the mask never appear.
            return DocumentLoadingMaskBootstrapTemplate.Replace(
                "__DOCUMENT_KEYS_JSON__",
                JsonSerializer.Serialize(documentKeys));
        }

        /// <summary>
        /// Builds a fresh auto-fill loop for one document. Injecting it again stops the earlier
        /// loop through the window handle, so the attempt and retry counters restart from zero.
        /// </summary>
        public static string CreatePasswordAutoFillScript(string password, string documentKey)
        {
            // Both values are JSON-serialized into quoted string literals, so a quote or backslash
            // in the password stays inside the literal. The document key is compared with the
            // script's computed key by strict equality, so it must use the same normalized form.
            return PasswordAutoFillTemplate
                .Replace("__PASSWORD_JSON__", JsonSerializer.Serialize(password))
                .Replace("__DOCUMENT_KEY_JSON__", JsonSerializer.Serialize(documentKey));
        }

        /// <summary>
        /// Builds a page-width controller for one request. Its single result message carries the
        /// navigation version, document key, requested mode and request ID exactly as passed in
        /// here.
        /// </summary>
        internal static string CreatePageWidthApplyScript(
            ViewerPageWidthMode mode,
            string documentKey,
            long navigationVersion,
            string requestId)
        {
            // A blank ID is refused because every result message echoes it, and a blank value
            // would leave results from different requests indistinguishable.
            if (string.IsNullOrWhiteSpace(requestId))
                throw new ArgumentException("页宽请求 ID 不能为空。", "requestId");

            // The mode is converted to its config string before serializing, and the script only
            // recognizes 'default', 'wide' and 'full' from that value. The string values become
            // quoted literals. The navigation version is inserted unquoted, because the script
            // compares it as a number.
            return PageWidthApplyTemplate
                .Replace("__PAGE_WIDTH_MODE_JSON__", JsonSerializer.Serialize(
                    ViewerPageWidthModes.ToConfigValue(mode)))
                .Replace("__DOCUMENT_KEY_JSON__", JsonSerializer.Serialize(documentKey))
                .Replace("__REQUEST_ID_JSON__", JsonSerializer.Serialize(requestId))
                .Replace(
                    "__NAVIGATION_VERSION__",
                    navigationVersion.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// scanAttempt should be 0 on the first call, so a page that is already scrolled jumps back
        /// to the top before scanning. While the result is 'scanning', the caller re-runs the
        /// script after a render pass with a higher attempt. Each step advances by the larger of
        /// 240px and half the scroller height, capped at maxTop. For example, with a clientHeight
        /// of 800 the script moves from 0 to 400, then 800. Reaching within 1px of maxTop without a
        /// match yields 'not-found' with diagnostics and a scroll to the top.
        /// </summary>
        public static string CreateScrollScript(string section, int scanAttempt = 0)
        {
            // A null section serializes to null, which normalize turns into an empty string, so
            // the script scrolls to the top and returns status 'top'. The attempt is inserted as
            // an unquoted number.
            return ScrollTemplate
                .Replace("__SECTION_JSON__", JsonSerializer.Serialize(section))
                .Replace("__SCAN_ATTEMPT__", scanAttempt.ToString(CultureInfo.InvariantCulture));
        }
    }
}
