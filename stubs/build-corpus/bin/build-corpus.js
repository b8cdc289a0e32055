#!/usr/bin/env node
// Stand-in for the outside Build Corpus converter that the editor runs as
// `node <BUILD_CORPUS_ROOT>/bin/build-corpus.js ARGS`. Only the call forms the editor uses:
//   <file.docx|.pptx|.ppt> --out <dir>                 one Markdown file in dir
//   <file.md> --to word --out-same-dir                 file.docx beside it
//   <folder|file> --out-same-dir [--move-sources]      each document becomes a .md beside it;
//                                                      converted sources move into <folder>/sources
// Word goes through pandoc, PowerPoint through the slides' XML (.ppt first becomes .pptx through
// LibreOffice). Prints {"outputs": [absolute paths]}; a failure exits 1 with the reason on stderr.
const fs = require("fs");
const os = require("os");
const path = require("path");
const { execFileSync } = require("child_process");
const JSZip = require("jszip");

const documentTypes = [".docx", ".pptx", ".ppt"];

function option(args, name) {
  const index = args.indexOf(name);
  return index >= 0 ? args[index + 1] : undefined;
}

function run(command, args) {
  try {
    execFileSync(command, args, { stdio: ["ignore", "ignore", "pipe"] });
  } catch (error) {
    if (error.code === "ENOENT") throw new Error(`${command} is not installed.`);
    throw new Error(`${command} failed: ${String(error.stderr || error.message).trim()}`);
  }
}

function decodeXml(text) {
  return text.replace(/&(lt|gt|quot|apos|amp|#\d+|#x[0-9a-f]+);/gi, (_, entity) => {
    const named = { lt: "<", gt: ">", quot: "\"", apos: "'", amp: "&" }[entity.toLowerCase()];
    if (named) return named;
    return String.fromCodePoint(entity[1].toLowerCase() === "x" ? parseInt(entity.slice(2), 16) : parseInt(entity.slice(1), 10));
  });
}

async function pptxToMarkdown(file) {
  const zip = await JSZip.loadAsync(fs.readFileSync(file));
  const slides = Object.keys(zip.files)
    .map((name) => /^ppt\/slides\/slide(\d+)\.xml$/.exec(name))
    .filter(Boolean)
    .sort((a, b) => Number(a[1]) - Number(b[1]));
  const sections = [];
  for (const [name, number] of slides) {
    const xml = await zip.file(name).async("string");
    const paragraphs = (xml.match(/<a:p[\s>][\s\S]*?<\/a:p>/g) || [])
      .map((paragraph) => (paragraph.match(/<a:t(?:\s[^>]*)?>([\s\S]*?)<\/a:t>/g) || [])
        .map((run) => decodeXml(run.replace(/<[^>]+>/g, ""))).join("").trim())
      .filter(Boolean);
    sections.push([`## Slide ${number}`, ...paragraphs].join("\n\n"));
  }
  return `# ${path.basename(file, path.extname(file))}\n\n${sections.join("\n\n")}\n`;
}

async function toMarkdown(file, outDir) {
  const extension = path.extname(file).toLowerCase();
  const target = path.join(outDir, path.basename(file, path.extname(file)) + ".md");
  if (extension === ".docx") {
    run("pandoc", ["-f", "docx", "-t", "gfm", "--wrap=none", file, "-o", target]);
  } else if (extension === ".pptx") {
    fs.writeFileSync(target, await pptxToMarkdown(file));
  } else if (extension === ".ppt") {
    const temp = fs.mkdtempSync(path.join(os.tmpdir(), "build-corpus-ppt-"));
    try {
      run("soffice", ["--headless", "--convert-to", "pptx", "--outdir", temp, file]);
    } catch (error) {
      throw new Error(`Converting .ppt needs LibreOffice Impress (soffice): ${error.message}`);
    }
    fs.writeFileSync(target, await pptxToMarkdown(path.join(temp, path.basename(file, path.extname(file)) + ".pptx")));
    fs.rmSync(temp, { recursive: true, force: true });
  } else {
    throw new Error(`Unsupported file type: ${file}`);
  }
  return target;
}

async function main(args) {
  const input = path.resolve(args[0] || "");
  if (!args[0] || !fs.existsSync(input)) throw new Error(`Input not found: ${args[0] || "(none)"}`);
  if (option(args, "--to") === "word") {
    const target = input.replace(/\.[^.\\/]*$/, "") + ".docx";
    run("pandoc", ["-f", "gfm", "-t", "docx", input, "-o", target]);
    return [target];
  }
  if (option(args, "--out")) {
    fs.mkdirSync(path.resolve(option(args, "--out")), { recursive: true });
    return [await toMarkdown(input, path.resolve(option(args, "--out")))];
  }
  if (!args.includes("--out-same-dir")) throw new Error("Give --out <dir> or --out-same-dir.");
  const folder = fs.statSync(input).isDirectory() ? input : path.dirname(input);
  const sources = input === folder
    ? fs.readdirSync(folder).filter((name) => documentTypes.includes(path.extname(name).toLowerCase())).sort().map((name) => path.join(folder, name))
    : [input];
  const outputs = [];
  for (const source of sources) {
    outputs.push(await toMarkdown(source, folder));
    if (args.includes("--move-sources")) {
      fs.mkdirSync(path.join(folder, "sources"), { recursive: true });
      fs.renameSync(source, path.join(folder, "sources", path.basename(source)));
    }
  }
  return outputs;
}

main(process.argv.slice(2)).then(
  (outputs) => process.stdout.write(JSON.stringify({ outputs }) + "\n"),
  (error) => {
    process.stderr.write(`${error.message}\n`);
    process.exit(1);
  });
