# Stand-in for the offline map program's own launcher script, which is not rebuilt here:
# it takes the -NoBrowser switch and exits 0.
param([switch]$NoBrowser)
exit 0
