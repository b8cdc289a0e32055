// The editor page. One Markdown string is the document; the rich view (Tiptap/ProseMirror) and the
// source view (CodeMirror) each read and write it. File work goes through the host's bridge.
import { Editor } from "@tiptap/core";
import StarterKit from "@tiptap/starter-kit";
import Image from "@tiptap/extension-image";
import { TableKit } from "@tiptap/extension-table";
import { Markdown } from "@tiptap/markdown";
import { EditorView, basicSetup } from "codemirror";
import { undo, redo } from "@codemirror/commands";
import { markdown as markdownLanguage } from "@codemirror/lang-markdown";
import { marked } from "marked";

const largeDocument = 50000;
const smokeOut = window.__REGEN_MDEDITOR_SMOKE_OUT;
window.addEventListener("error", (event) => { window.__REGEN_MDEDITOR_ERROR = String(event.message || event.error); });
window.addEventListener("unhandledrejection", (event) => { window.__REGEN_MDEDITOR_ERROR = String(event.reason?.message || event.reason); });

// The bridge: { id, method, params } out, { id, ok, result, error } back.
let nextId = 1;
const waiting = new Map();
window.chrome.webview.addEventListener("message", (event) => {
  const reply = event.data || {};
  const call = waiting.get(reply.id);
  if (!call) return;
  waiting.delete(reply.id);
  if (reply.ok) call.resolve(reply.result);
  else call.reject(new Error(reply.error || "Bridge call failed."));
});
function bridge(method, params = {}) {
  return new Promise((resolve, reject) => {
    const id = nextId++;
    waiting.set(id, { resolve, reject });
    window.chrome.webview.postMessage({ id, method, params });
  });
}

const state = { markdown: "", doc: null, saved: "", exported: "", outputs: [], large: false, mode: "markdown", active: "rich", compose: null };

function el(tag, props = {}, ...children) {
  const node = Object.assign(document.createElement(tag), props);
  node.append(...children.filter((child) => child !== null && child !== undefined));
  return node;
}
function button(label, onClick, props = {}) {
  const node = el("button", { type: "button", textContent: label, ...props });
  node.addEventListener("mousedown", (event) => event.preventDefault());
  node.addEventListener("click", onClick);
  return node;
}
const fileName = (path) => (path || "").split(/[\\/]/).pop();

// Layout.
const docName = el("span", { className: "doc-name" });
const status = el("span", { textContent: "Ready" });
const counts = el("span");
const flow = el("dl", { className: "flow" });
const health = el("ul", { className: "health" });
const moveSources = el("input", { type: "checkbox" });
const paneInput = el("input", { type: "text", className: "pane-id", placeholder: "pane id" });
const composeBar = el("div", { className: "compose-bar", hidden: true },
  el("label", {}, "Pane ", paneInput), el("span", { className: "drop-dir" }), button("Send to Pane", sendToPane));
const modeButtons = { markdown: button("Markdown", () => setMode("markdown")), raw: button("Raw", () => setMode("raw")), split: button("Split Screen", () => setMode("split")) };
const richHost = el("div", { className: "rich" });
const preview = el("div", { className: "readonly-preview", hidden: true }, el("div", { className: "rendered-markdown" }));
const page = el("div", { className: "page" }, richHost, preview);
const pageArea = el("div", { className: "page-area" }, page);
const codeHost = el("div", { className: "code-source" });
const formatButtons = { bold: button("B", () => toggleInline("bold")), italic: button("I", () => toggleInline("italic")), code: button("Code", () => toggleInline("code")) };
const markdownPane = el("div", { className: "markdown-pane" }, el("div", { className: "markdown-toolbar" }, ...Object.values(formatButtons)), codeHost);
const editors = el("div", { className: "editors" }, pageArea, markdownPane);
const panel = (side, title, body) => {
  const section = el("aside", { className: `${side}-panel` });
  const toggle = button("", () => {
    const collapsed = section.classList.toggle("collapsed");
    shell.classList.toggle(`${side}-collapsed`, collapsed);
    label();
  }, { className: "collapse" });
  const label = () => {
    const collapsed = section.classList.contains("collapsed");
    toggle.textContent = (side === "left") === collapsed ? "»" : "«";
    toggle.setAttribute("aria-label", `${collapsed ? "Expand" : "Collapse"} ${title} panel`);
  };
  label();
  section.append(el("header", {}, el("h2", { textContent: title }), toggle), body);
  return section;
};
const shell = el("div", { className: "app-shell" });
shell.append(
  el("header", { className: "topbar" },
    el("strong", { className: "brand", textContent: "regen-mde" }), docName,
    el("nav", {},
      button("Open", chooseOpen), button("Save MD", save), button("Save MD As...", () => saveAs("markdown")),
      button("Export Word...", () => saveAs("word")), button("Run Check", runCheck), button("Inline Images", inlineImages),
      button("Convert Folder...", convertFolder), el("label", { className: "move" }, moveSources, " Move sources"))),
  panel("left", "Document Flow", flow),
  el("main", { className: "canvas-wrap" },
    el("div", { className: "toolbar" },
      el("div", { className: "mode-strip" }, ...Object.values(modeButtons)),
      button("Undo", () => history(undo, "undo")), button("Redo", () => history(redo, "redo")),
      button("Link", insertLink), button("Table", insertTable), button("Image", insertImage)),
    composeBar, editors),
  panel("right", "Output Health", health),
  el("footer", { className: "statusbar" }, status, counts));
document.getElementById("root").append(shell);

// The two views.
let quiet = false;
const rich = new Editor({
  element: richHost,
  extensions: [StarterKit, Image, TableKit, Markdown],
  onUpdate: ({ editor }) => { if (!quiet) update(editor.getMarkdown(), "rich"); },
  onFocus: () => { state.active = "rich"; }
});
const code = new EditorView({
  parent: codeHost,
  extensions: [
    basicSetup,
    markdownLanguage(),
    EditorView.lineWrapping,
    EditorView.updateListener.of((change) => {
      if (change.docChanged && !quiet) update(change.state.doc.toString(), "code");
      if (change.selectionSet || change.docChanged) showActiveFormats();
      if (change.focusChanged && change.view.hasFocus) state.active = "code";
    })
  ]
});

// Sets the document; each view but the one it came from shows it again.
function update(markdown, from) {
  state.markdown = markdown;
  quiet = true;
  try {
    if (from !== "code") code.dispatch({ changes: { from: 0, to: code.state.doc.length, insert: markdown } });
    if (from !== "rich" && !state.large) rich.commands.setContent(markdown, { contentType: "markdown", emitUpdate: false });
  } finally {
    quiet = false;
  }
  if (state.large) preview.firstChild.innerHTML = marked.parse(markdown);
  counts.textContent = `${markdown.length} characters`;
  return markdown;
}

function setMode(mode) {
  state.mode = mode;
  shell.dataset.mode = mode;
  for (const [name, node] of Object.entries(modeButtons)) node.classList.toggle("active", name === mode);
  richHost.hidden = state.large;
  preview.hidden = !state.large;
  state.active = mode === "raw" || (mode === "split" && state.large) ? "code" : "rich";
}

function setDocument(doc, content) {
  state.doc = doc;
  state.large = content.length > largeDocument;
  if (state.large) rich.commands.clearContent(false);
  update(content, null);
  setMode(state.mode);
  showFlow();
}

function showFlow() {
  const doc = state.doc;
  docName.textContent = doc ? fileName(doc.sourcePath) : "No document open: choose Open";
  flow.replaceChildren(...[["Source", doc?.sourcePath], ["Working Markdown", doc?.workingPath], ["Last saved", state.saved], ["Last exported", state.exported],
    ...state.outputs.map((output, index) => [index ? "" : "Converted", output])]
    .flatMap(([term, value]) => [el("dt", { textContent: term }), el("dd", { textContent: value || "-" })]));
}

function report(text) {
  status.textContent = text;
}

async function run(action) {
  try {
    await action();
  } catch (error) {
    report(error.message);
  }
}

// Bridge jobs.
async function open(path) {
  const opened = await bridge("open", { path });
  setDocument(opened, opened.content);
  report(`Opened ${fileName(opened.sourcePath)}`);
}

function chooseOpen() {
  return run(async () => {
    const chosen = await bridge("chooseOpen");
    if (chosen.path) await open(chosen.path);
  });
}

function save() {
  if (!state.doc) return saveAs("markdown");
  return run(async () => {
    const saved = await bridge("save", { path: state.doc.sourcePath, content: state.markdown });
    state.saved = saved.output;
    showFlow();
    report(`Saved Markdown ${saved.output}`);
  });
}

function saveAs(format) {
  return run(async () => {
    const word = format === "word";
    const saved = smokeOut
      ? await bridge("saveAsDirect", { targetPath: `${smokeOut}/ui-save-as-${word ? "word.docx" : "markdown.md"}`, format, content: state.markdown })
      : await bridge("saveAs", { suggestedPath: state.doc?.sourcePath || "", format, content: state.markdown });
    if (!saved) return;
    if (word) state.exported = saved.output;
    else {
      state.saved = saved.output;
      state.doc = { ...(state.doc || {}), sourcePath: saved.output, workingPath: saved.output };
    }
    showFlow();
    report(`${word ? "Exported Word" : "Saved Markdown"} ${saved.output}`);
  });
}

function convertFolder() {
  return run(async () => {
    const chosen = await bridge("chooseFolder");
    if (!chosen.path) return;
    const result = await bridge("convertBatch", { path: chosen.path, moveSources: moveSources.checked });
    state.outputs = result.outputs;
    showFlow();
    report(`Converted ${result.outputs.length} file(s) in ${chosen.path}`);
  });
}

function inlineImages() {
  return run(async () => {
    const result = await bridge("inlineImages", { content: state.markdown, basePath: state.doc?.sourcePath || null });
    update(result.content, null);
    showFindings(result.skipped.map((reason) => `Image skipped: ${reason}`));
    report(`Inlined ${result.converted} image(s), skipped ${result.skipped.length}`);
  });
}

function sendToPane() {
  return run(async () => {
    const sent = await bridge("sendToPane", { content: state.markdown, paneId: paneInput.value });
    report(`Sent ${sent.characters} characters to pane ${sent.paneId}`);
  });
}

// Files dropped in compose mode are saved in the drop folder; their paths go in at the cursor.
document.addEventListener("dragover", (event) => { if (state.compose) event.preventDefault(); });
document.addEventListener("drop", (event) => {
  if (!state.compose) return;
  event.preventDefault();
  event.stopPropagation();
  for (const file of event.dataTransfer.files) {
    const reader = new FileReader();
    reader.onload = () => run(async () => {
      const saved = await bridge("saveDroppedFile", { fileName: file.name, mimeType: file.type, data: reader.result });
      const path = saved.path.replace(/\\/g, "/");
      insertMarkdown(saved.isImage ? `![${file.name}](${path})` : path);
      report(`Saved ${saved.path}`);
    });
    reader.readAsDataURL(file);
  }
}, true);

// Run Check: headings that skip a level, images without alt text, links without a target.
function runCheck() {
  const findings = [];
  let level = 0;
  let fenced = false;
  state.markdown.split(/\r?\n/).forEach((line, index) => {
    if (/^\s*(```|~~~)/.test(line)) fenced = !fenced;
    if (fenced) return;
    const heading = /^(#{1,6})\s/.exec(line);
    if (heading) {
      if (level && heading[1].length > level + 1) findings.push(`Line ${index + 1}: heading jumps from level ${level} to ${heading[1].length}`);
      level = heading[1].length;
    }
    for (const image of line.matchAll(/!\[(\s*)\]\([^)]*\)/g)) findings.push(`Line ${index + 1}: image without alt text ${image[0]}`);
    for (const link of line.matchAll(/(?<!!)\[([^\]]+)\]\(\s*\)/g)) findings.push(`Line ${index + 1}: link "${link[1]}" has no target`);
  });
  showFindings(findings);
  report(`Checked ${findings.length} finding(s)`);
}

function showFindings(findings) {
  health.replaceChildren(...(findings.length ? findings : ["No findings"]).map((text) => el("li", { textContent: text })));
}

// Editing actions act on the editor in use.
function history(codeCommand, richCommand) {
  if (state.active === "code") codeCommand(code);
  else rich.commands[richCommand]();
}

// A large document has no rich editor, so its edits go to the source.
const sourceInUse = () => state.active === "code" || state.large;

function insertMarkdown(text) {
  if (sourceInUse()) {
    const { from, to } = code.state.selection.main;
    code.dispatch({ changes: { from, to, insert: text }, selection: { anchor: from + text.length } });
  } else {
    rich.chain().focus().insertContent(text, { contentType: "markdown" }).run();
    rich.commands.setTextSelection(rich.state.selection.to);
  }
}

function selectedText() {
  if (sourceInUse()) {
    const { from, to } = code.state.selection.main;
    return code.state.sliceDoc(from, to);
  }
  const { from, to } = rich.state.selection;
  return rich.state.doc.textBetween(from, to, " ");
}

function insertLink() {
  const url = window.prompt("Link URL", "https://");
  if (url) insertMarkdown(`[${selectedText() || url}](${url})`);
}

function insertTable() {
  insertMarkdown("\n\n| Column | Value |\n| --- | --- |\n| Item | Detail |\n\n");
}

function insertImage() {
  const url = window.prompt("Image URL (leave empty to choose a file)", "");
  if (url === null) return;
  if (url) {
    insertMarkdown(`![${selectedText() || "image"}](${url})`);
    return;
  }
  run(async () => {
    const chosen = await bridge("chooseImage");
    if (chosen.dataUrl) insertMarkdown(`![${chosen.fileName}](${chosen.dataUrl})`);
  });
}

// The source toolbar: B, I and Code show whether the cursor is inside that syntax, and remove it
// when clicked there; otherwise they wrap the selection.
const inlineSyntax = {
  bold: { marker: "**", pattern: /\*\*(?=\S)(.+?)\*\*/g },
  italic: { marker: "*", pattern: /(?<![*\w])\*(?![*\s])(.+?)(?<![*\s])\*(?!\*)|(?<![_\w])_(?![_\s])(.+?)(?<![_\s])_(?![_\w])/g },
  code: { marker: "`", pattern: /`([^`\n]+)`/g }
};

function syntaxAtCursor(kind) {
  const { from, to } = code.state.selection.main;
  const line = code.state.doc.lineAt(from);
  for (const match of line.text.matchAll(inlineSyntax[kind].pattern)) {
    const start = line.from + match.index;
    const end = start + match[0].length;
    if (from > start && to < end) return { start, end, inner: match[1] ?? match[2] };
  }
  return null;
}

function showActiveFormats() {
  for (const [kind, node] of Object.entries(formatButtons)) node.classList.toggle("active", !!syntaxAtCursor(kind));
}

function toggleInline(kind) {
  const found = syntaxAtCursor(kind);
  if (found) {
    code.dispatch({ changes: { from: found.start, to: found.end, insert: found.inner } });
  } else {
    const { from, to } = code.state.selection.main;
    const marker = inlineSyntax[kind].marker;
    code.dispatch({ changes: [{ from, insert: marker }, { from: to, insert: marker }], selection: { anchor: from + marker.length, head: to + marker.length } });
  }
  code.focus();
}

// Split Screen keeps both panes at the same proportion of their height.
let scrollLead = null;
let scrollTimer = 0;
function follow(from, to) {
  if (state.mode !== "split" || (scrollLead && scrollLead !== from)) return;
  scrollLead = from;
  const ratio = from.scrollTop / Math.max(1, from.scrollHeight - from.clientHeight);
  to.scrollTop = ratio * (to.scrollHeight - to.clientHeight);
  clearTimeout(scrollTimer);
  scrollTimer = setTimeout(() => { scrollLead = null; }, 120);
}
pageArea.addEventListener("scroll", () => follow(pageArea, code.scrollDOM));
code.scrollDOM.addEventListener("scroll", () => follow(code.scrollDOM, pageArea));

window.__REGEN_MDEDITOR_SMOKE_API = {
  getMarkdown: () => state.markdown,
  setMarkdown: (markdown) => update(markdown, null),
  appendMarkdown: (text) => update(state.markdown + text, null),
  appendRichText: (text) => {
    rich.chain().focus("end").insertContent(text.split(/\n{2,}/).map((paragraph) => ({ type: "paragraph", content: [{ type: "text", text: paragraph }] }))).run();
    return state.markdown;
  },
  setSelection: (from, to) => code.dispatch({ selection: { anchor: from, head: to } })
};

// Start: the start file, then compose mode's pane and drop folder.
showFlow();
showFindings([]);
setMode("markdown");
update("", null);
run(async () => {
  const start = await bridge("startup");
  if (start.composeMode) {
    state.compose = await bridge("composeInfo");
    paneInput.value = state.compose.paneId || "";
    composeBar.querySelector(".drop-dir").textContent = `Drop files here; saved in ${state.compose.dropDirectory}`;
    composeBar.hidden = false;
  }
  if (start.initialPath) await open(start.initialPath);
});
