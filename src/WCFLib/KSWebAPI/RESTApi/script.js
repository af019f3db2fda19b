document.addEventListener("DOMContentLoaded", function () {
    document.getElementById("served").textContent = "Adresa služby: " + window.location.href;
});
