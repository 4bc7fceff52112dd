# Stands in for the PrinoDor connector's setup script, which is not in this repository.
