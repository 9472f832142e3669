# Placeholder for the CTC console's JEDEC environment file (jedec_env.py), which ships with the
# CTC software and is loaded into cmdctc by "ctcexec -0 <file>". Replace it with the real one.
