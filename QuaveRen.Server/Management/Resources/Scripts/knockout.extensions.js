// Knockout bindings of the admin controls: none beyond knockout's own are needed yet.
