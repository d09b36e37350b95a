"""Stand-in for the LiveCutter app (a Python GUI that is not rebuilt here)."""
