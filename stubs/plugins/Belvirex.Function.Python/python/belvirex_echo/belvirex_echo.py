# Stand-in data: a local Python package that installs without the network (stubs/README.md).
import sys

print(" ".join(sys.argv[1:]))
