# Stand-in data: a local Python package that installs without the network.
import sys

print(" ".join(sys.argv[1:]))
