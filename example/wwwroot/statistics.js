// Held by <MelredexScript Category="statistics">: runs only once statistics are accepted.
document.getElementById("statistics").textContent = "The statistics script ran.";
