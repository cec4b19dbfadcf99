// FO3 launcher page logic
const $ = (id) => document.getElementById(id);
let signupUrl = "";
let discordUrl = "";
let loginBusy = false;
let updateBusy = false;

function post(obj) {
  if (!window.chrome?.webview) return;
  window.chrome.webview.postMessage(JSON.stringify(obj));
}

function updatePlay() {
  $("play").disabled = loginBusy || updateBusy;
}

function setAnnouncement(title, body) {
  $("announcementTitle").textContent = title || "";
  $("announcementBody").textContent = body || "";
}

function login() {
  post({
    type: "login",
    username: $("username").value,
    password: $("password").value,
    rememberUsername: $("remember").checked
  });
}

function handle(msg) {
  if (!msg) return;
  switch (msg.type) {
    case "bootstrap":
      $("ownerTag").textContent = msg.ownerTag || "";
      setAnnouncement(msg.announcementTitle, msg.announcementBody);
      signupUrl = msg.signupUrl || "";
      discordUrl = msg.discordUrl || "";
      $("username").value = msg.username || "";
      $("remember").checked = !!msg.rememberUsername;
      if (msg.language) $("language").value = msg.language;
      $("status").textContent = msg.status || "";
      break;
    case "loginState":
      loginBusy = !!msg.busy;
      updatePlay();
      if (!msg.busy && msg.ok === false && msg.message) $("error").textContent = msg.message;
      break;
    case "status":
      $("status").textContent = msg.text || "";
      $("progressBar").style.width = Math.max(0, Math.min(100, Number(msg.progress) || 0)) + "%";
      break;
    case "error":
      $("error").textContent = msg.message || "";
      break;
    case "language":
      if (msg.language) $("language").value = msg.language;
      $("status").textContent = msg.languageNotice || "";
      break;
    case "announcement":
      setAnnouncement(msg.title, msg.body);
      break;
    case "updateState":
      updateBusy = !!msg.busy;
      updatePlay();
      break;
    case "checkFilesResult":
      $("status").textContent = msg.message || "";
      if (!msg.ok) $("error").textContent = msg.message || "";
      break;
  }
}

$("titlebar").addEventListener("mousedown", (e) => {
  if (e.button === 0 && !e.target.closest("button")) post({ type: "drag" });
});
$("minimize").addEventListener("click", () => post({ type: "minimize" }));
$("close").addEventListener("click", () => post({ type: "close" }));
$("play").addEventListener("click", login);
$("password").addEventListener("keydown", (e) => {
  if (e.key === "Enter" && !$("play").disabled) login();
});
$("checkFiles").addEventListener("click", () => post({ type: "checkFiles" }));
$("openFolder").addEventListener("click", () => post({ type: "openFolder" }));
$("language").addEventListener("change", (e) => post({ type: "setLanguage", language: e.target.value }));
$("signup").addEventListener("click", (e) => {
  e.preventDefault();
  post({ type: "openUrl", url: signupUrl });
});
$("discord").addEventListener("click", (e) => {
  e.preventDefault();
  post({ type: "openUrl", url: discordUrl });
});

if (window.chrome?.webview) {
  window.chrome.webview.addEventListener("message", (e) => handle(e.data));
}
