# Stands in for the PrinoDor connector's chain script, which is not in this repository.
